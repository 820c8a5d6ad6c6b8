using System.ServiceProcess;
using System.Windows.Input;

namespace VelroZa
{
    /// <summary>
    /// The service commands shared by the tray menu and the Settings window. Start is allowed only
    /// when the service is Stopped, Stop and Restart only when it is Running.
    /// </summary>
    public static class AppCommands
    {
        public static readonly RoutedCommand Start = new RoutedCommand("Start", typeof(AppCommands));

        public static readonly RoutedCommand Stop = new RoutedCommand("Stop", typeof(AppCommands));

        public static readonly RoutedCommand Restart = new RoutedCommand("Restart", typeof(AppCommands));

        public static bool CanExecuteStart()
        {
            return ServerServiceManager.ServiceStatus == ServiceControllerStatus.Stopped;
        }

        public static bool CanExecuteStop()
        {
            return ServerServiceManager.ServiceStatus == ServiceControllerStatus.Running;
        }

        public static bool CanExecuteRestart()
        {
            return ServerServiceManager.ServiceStatus == ServiceControllerStatus.Running;
        }

        public static void ExecuteStart()
        {
            ServerServiceManager.StartService();
        }

        public static void ExecuteStop()
        {
            ServerServiceManager.StopService();
        }

        public static void ExecuteRestart()
        {
            ServerServiceManager.RestartService();
        }
    }
}
