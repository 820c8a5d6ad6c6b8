/*
 * Watches one Windows service, found by name, and lets a WPF UI start, stop and restart it. Init
 * looks up the service and starts a 100 ms dispatcher timer whose ticks call Refresh. Refresh
 * reads the live status, and SetStatus raises ServiceStatusChanged only when that status differs
 * from the stored one. All state is static, so every caller shares one controller, one timer and
 * one cached status. StartService, StopService and RestartService return at once until Init has
 * found the service, and their errors are shown in message boxes rather than thrown.
 */
using System;
using System.Windows;
using System.ServiceProcess;
using System.Windows.Threading;

namespace VelroZa
{
    /// <summary>
    /// Carries the previous and current value of a change; the fields are readonly, so handlers
    /// cannot alter them.
    /// </summary>
    public class ValueChangedEventArgs<T> : EventArgs
    {
        public readonly T OldValue;

        public readonly T NewValue;

        public ValueChangedEventArgs(T aOldValue, T aNewValue)
        {
            this.OldValue = aOldValue;

            this.NewValue = aNewValue;
        }
    }

    public delegate void ValueChangedEventHandler<T>(object sender, ValueChangedEventArgs<T> e);

    public class ServerServiceManager : DependencyObject
    {
        /// <summary>
        /// Compared case-insensitively against each installed service name in TryFetchIxnoRixSvc.
        /// </summary>
        private const String IXNORIX_SVC_NAME = "ObrozaServerIXNORIX";

        private static ValueChangedEventHandler<ServiceControllerStatus> mServiceStatusChanged;

        private static DispatcherTimer mTimer;

        private static ServiceController m_SvcCtrl;

        private static ServiceControllerStatus m_SvcStatus;

        static ServerServiceManager()
        {
            mTimer = new DispatcherTimer();

            mTimer.Interval = TimeSpan.FromMilliseconds(100);

            mTimer.Tick += (o, e) => { Refresh(); };

            // -1 matches no defined ServiceControllerStatus member, whose values run 1 to 7, so
            // the first Refresh always counts as a change and raises the event, for example from
            // -1 to Running.
            m_SvcStatus = (ServiceControllerStatus)(-1);
        }

        /// <summary>
        /// The accessors forward to the static delegate field so that SetStatus can invoke it
        /// directly; handlers always receive a null sender.
        /// </summary>
        public static event ValueChangedEventHandler<ServiceControllerStatus> ServiceStatusChanged
        {
            add
            {
                mServiceStatusChanged += value;

            }
            remove
            {
                mServiceStatusChanged -= value;

            }
        }

        public static ServiceControllerStatus ServiceStatus
        {
            get { return m_SvcStatus; }
        }

        /// <summary>
        /// Does work only when no controller is held or polling is stopped, so a repeat call while
        /// polling returns true at once. Exceptions from the first Refresh or from the timer start
        /// are swallowed, and the method still returns true.
        /// </summary>
        public static bool Init()
        {
            if (m_SvcCtrl == null || !mTimer.IsEnabled)
            {
                if (!TryFetchIxnoRixSvc(out m_SvcCtrl))
                {
                    MessageBox.Show("W-Cloud service could not be found at this computer. Please make sure service is installed.", "Error accesing W-Cloud service", MessageBoxButton.OK, MessageBoxImage.Hand);

                    return false;
                }

                try
                {
                    Refresh();

                    mTimer.Start();
                }
                catch { }
            }

            return true;
        }

        public static void End()
        {
            if (mTimer.IsEnabled)
            {
                mTimer.Stop();
            }
        }

        /// <summary>
        /// Uses the cached status, so it may lag the real one by up to one timer tick.
        /// </summary>
        public static void StartService()
        {
            if (m_SvcCtrl == null) return;

            if (ServiceStatus != ServiceControllerStatus.Running && ServiceStatus != ServiceControllerStatus.StartPending)
            {
                try
                {
                    m_SvcCtrl.Start();
                }
                catch (Exception lExc)
                {
                    MessageBox.Show(lExc.Message, "Error accesing W-Cloud service", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        public static void StopService()
        {
            if (m_SvcCtrl == null) return;

            if (ServiceStatus != ServiceControllerStatus.Stopped && ServiceStatus != ServiceControllerStatus.StopPending)
            {
                try
                {
                    m_SvcCtrl.Stop();

                    // Updates the cached status and raises the event right after the stop request
                    // instead of waiting for the next tick.
                    Refresh();
                }
                catch (Exception lExc)
                {
                    MessageBox.Show(lExc.Message, "Error accesing W-Cloud service", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        public static void RestartService()
        {
            if (m_SvcCtrl == null) return;

            StopService();

            // Blocks the caller for up to 2000 ms while the stop completes. If it takes longer,
            // StartService finds the service still stopping and reports that.
            try
            {
                m_SvcCtrl.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(2000));
            }
            catch (System.ServiceProcess.TimeoutException) { }

            StartService();
        }

        /// <summary>
        /// An InvalidOperationException, such as when the service can no longer be reached, is
        /// reported as Stopped.
        /// </summary>
        public static void Refresh()
        {
            try
            {
                m_SvcCtrl.Refresh();

                SetStatus(m_SvcCtrl.Status);
            }
            catch (InvalidOperationException)
            {
                SetStatus(ServiceControllerStatus.Stopped);
            }
        }


        /// <summary>
        /// Fires only on a real change, so 100 ms polling does not flood handlers. The new value is
        /// stored before handlers run, so ServiceStatus already returns it inside them.
        /// </summary>
        private static void SetStatus(ServiceControllerStatus aStatus)
        {
            if (m_SvcStatus != aStatus)
            {
                var lOldStatus = m_SvcStatus;

                m_SvcStatus = aStatus;

                if (mServiceStatusChanged != null)
                {
                    mServiceStatusChanged(null, new ValueChangedEventArgs<ServiceControllerStatus>(lOldStatus, aStatus));
                }
            }
        }

        /// <summary>
        /// Scans the installed services instead of building a controller by name, so a missing
        /// service gives false rather than an exception; the first match wins.
        /// </summary>
        private static bool TryFetchIxnoRixSvc(out ServiceController aSvc)
        {
            aSvc = null;

            ServiceController[] lSvc = ServiceController.GetServices();

            foreach (ServiceController sSvc in lSvc)
            {
                if (String.Compare(sSvc.ServiceName, IXNORIX_SVC_NAME, true) == 0)
                {
                    aSvc = sSvc;

                    break;
                }
            }

            return aSvc != null;
        }

    }
}
