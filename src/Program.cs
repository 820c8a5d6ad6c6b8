/*
 * Runs a system-tray front end for a local Windows service: the tray menu starts, stops or
 * restarts the service and opens a single settings window. Each service status change, reported by
 * ServerServiceManager, connects or disconnects the shared NetworkClient and switches which menu
 * entries are enabled. Log entries from the client go into a shared collection capped at 8192
 * items. Exit asks for confirmation when the settings window has unsaved changes, then disconnects
 * and shuts down the WPF application that Run started.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.ServiceProcess;
using System.IO.Ports;

namespace VelroZa
{
	static class Program
	{
		/// <summary>
		/// Created at type initialization, so it exists before Run wires its LogEntryReceived
		/// handler.
		/// </summary>
		static NetworkClient m_NetClient = new NetworkClient();

		public static NetworkClient NetClient
		{
			get { return m_NetClient; }
		}

		#region Settings Window

		static SettingsWindow m_SettingsWnd;

		public static SettingsWindow SettingsWnd
		{
			get { return m_SettingsWnd; }
		}

		#endregion

		private const string IXNORIX_SVC_NAME = "OBROZAServerIXNORIX";
		private static System.Windows.Forms.MenuItem m_ExitEntry = new MenuItem();
		private static System.Windows.Forms.MenuItem m_StartServerEntry = new MenuItem();
		private static System.Windows.Forms.MenuItem m_StopServerEntry = new MenuItem();
		private static System.Windows.Forms.MenuItem m_RestartServerEntry = new MenuItem();
		private static System.Windows.Forms.MenuItem m_SettingServerEntry = new MenuItem();

		private static System.Windows.Application m_App;
		private static NotifyIcon m_TrayIcon;

		/// <summary>
		/// Shared log buffer; OnLogEntryReceived keeps it to at most 8192 entries, and a status
		/// change away from Running empties it.
		/// </summary>
		private static System.Collections.ObjectModel.ObservableCollection<TLogEntry> m_LogEntries = new System.Collections.ObjectModel.ObservableCollection<TLogEntry>();
		public static System.Collections.ObjectModel.ObservableCollection<TLogEntry> LogEntries
		{
			get { return m_LogEntries; }
		}

		/// <summary>
		/// The tray icon and menu are set up before the service status subscription. Subscribing
		/// before Init means any status change raised during Init already reaches
		/// OnServiceStatusChanged.
		/// </summary>
		public static void Run()
		{
			m_NetClient.LogEntryReceived += new NetworkClient.LogEntryReceivedEventHandler(OnLogEntryReceived);

			m_TrayIcon = new NotifyIcon();
			m_TrayIcon.DoubleClick += (o, e) => ShowSettings();


			var ctxMenu = new System.Windows.Forms.ContextMenu();

			ctxMenu.MenuItems.Add(m_StartServerEntry);
			ctxMenu.MenuItems.Add(m_StopServerEntry);
			ctxMenu.MenuItems.Add(m_RestartServerEntry);
			ctxMenu.MenuItems.Add(m_SettingServerEntry);
			ctxMenu.MenuItems.Add(new MenuItem("-"));
			ctxMenu.MenuItems.Add(m_ExitEntry);

			m_StartServerEntry.Enabled = true;
			m_StartServerEntry.Text = "&Start server";
			m_StartServerEntry.Click += (o, e) => AppCommands.ExecuteStart();

			// Stop and Restart start disabled until the status handler reports Running.
			m_StopServerEntry.Enabled = false;
			m_StopServerEntry.Text = "Sto&p server";
			m_StopServerEntry.Click += (o, e) => AppCommands.ExecuteStop();

			m_RestartServerEntry.Enabled = false;
			m_RestartServerEntry.Text = "Restart server";
			m_RestartServerEntry.Click += (o, e) => AppCommands.ExecuteRestart();

			m_SettingServerEntry.Enabled = true;
			m_SettingServerEntry.Text = "Server settings";
			m_SettingServerEntry.Click += (o, e) => ShowSettings();

			m_ExitEntry.Enabled = true;
			m_ExitEntry.Text = "E&xit";
			m_ExitEntry.Click += (o, e) => Exit();


			var icon = VelroZa.Properties.Resources.CloudIcon;
			m_TrayIcon.Icon = System.Drawing.Icon.FromHandle(icon.GetHicon());
			m_TrayIcon.Text = "W-Cloud";
			m_TrayIcon.ContextMenu = ctxMenu;
			m_TrayIcon.Visible = true;
			ServerServiceManager.ServiceStatusChanged += OnServiceStatusChanged;

			if (!ServerServiceManager.Init())
			{
				System.Windows.MessageBox.Show("W-Cloud service could not be found at this computer. Please make sure service is installed.", "Error accesing W-Cloud service", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
				return;
			}

			m_App = new System.Windows.Application();
			// The tray icon is the only permanent UI, so closing the settings window must not end
			// the application; only Exit's Shutdown call returns from Run.
			m_App.ShutdownMode = ShutdownMode.OnExplicitShutdown;
			m_App.Run();

			// Reached after Shutdown so the icon does not linger in the tray after the process
			// ends.
			m_TrayIcon.Visible = false;
		}

		/// <summary>
		/// Scans every installed service and keeps the first whose name matches ignoring case;
		/// returns false with aSvc null when none matches.
		/// </summary>
		private static bool TryFetchIxnoRixSvc(out ServiceController aSvc)
		{
			aSvc = null;
		
			var svcs = ServiceController.GetServices();
			foreach (var svc in svcs)
				if (String.Compare(svc.ServiceName, IXNORIX_SVC_NAME, true) == 0) //From MSDN: Service names can use any character except the forward slash (/), the backslash (\), and the space. Actual service names are case-sensitive.
				{
					aSvc = svc; //w-cloud service was found! 
					break;
				}

			return (aSvc != null);
		}

		/// <summary>
		/// For Running, it connects only if not already connected. For any other status, it clears
		/// the log and disconnects. Pending states enable none of the three server entries; for
		/// example, StartPending leaves Start, Stop and Restart all disabled.
		/// </summary>
		private static void OnServiceStatusChanged(object sender, ValueChangedEventArgs<ServiceControllerStatus> e)
		{
			if (e.NewValue == ServiceControllerStatus.Running)
			{
				if (!m_NetClient.IsConnected && !m_NetClient.Connect())
					System.Windows.MessageBox.Show("Error connecting to local W-Cloud service. Please make sure service is running.", "Error connecting to W-Cloud service", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
			}
			else
			{
				m_LogEntries.Clear();

				if (m_NetClient.IsConnected)
					m_NetClient.Disconnect();
			}
			m_StartServerEntry.Enabled = e.NewValue == ServiceControllerStatus.Stopped;
			m_StopServerEntry.Enabled = e.NewValue == ServiceControllerStatus.Running;
			m_RestartServerEntry.Enabled = e.NewValue == ServiceControllerStatus.Running;
			m_SettingServerEntry.Enabled = true;
		}

		private static void OnLogEntryReceived(TLogEntry aEntry)
		{
			// When a 8193rd entry is added, index 0 is removed, so the oldest entries are dropped
			// first.
			lock (LogEntries)
			{
				LogEntries.Add(aEntry);
				while (LogEntries.Count > 8192) LogEntries.RemoveAt(0);
			}
		}


		public static void Exit()
		{
			// Short-circuits: the prompt appears only when a settings window exists and reports
			// unsaved settings.
			var exit = m_SettingsWnd == null || !m_SettingsWnd.SettingsGUI.HasUnsavedSettings() || System.Windows.MessageBox.Show(SettingsWnd, "There are unsaved settings that will be lost if program is exited. Exit anyway?", "Confirm exit", System.Windows.MessageBoxButton.YesNo) == MessageBoxResult.Yes;
			if (exit)
			{
				// Cleared before Shutdown closes the window, since the user has already confirmed
				// exiting.
				if(m_SettingsWnd != null)
					m_SettingsWnd.ConfirmClose = false;

				// Disconnect errors are swallowed so Shutdown is still reached.
				if (m_NetClient.IsConnected)
					try { m_NetClient.Disconnect(); }
					catch { }
				
				m_App.Shutdown();
			}
		}
		/// <summary>
		/// Keeps at most one settings window; the Closed handler resets the field so the next call
		/// builds a new window instead of activating a closed one.
		/// </summary>
		private static void ShowSettings()
		{
			if (m_SettingsWnd == null)
			{
				m_SettingsWnd = new SettingsWindow();
				m_SettingsWnd.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
				m_SettingsWnd.Closed += (o, e) => m_SettingsWnd = null;
				m_SettingsWnd.Show();
			}
			else
				m_SettingsWnd.Activate();
		}
	}

	public struct TLabelInfo
	{
		public String Text { get; set; }
		public Double Value { get; set; }
	}
}
