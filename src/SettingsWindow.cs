/*
 * Hosts the server settings, traffic and log tabs, and shows them only while the service is
 * running and the network client is connected. The service-status, connect and disconnect events
 * all funnel into Refresh, which hides the tabs while either condition fails. Once both hold,
 * Refresh asks once for settings, and OnSettingsReceived installs the reply as DataContext and
 * reveals the tabs. Event subscriptions are added on Loaded and removed on Unloaded. The Start,
 * Stop and Restart commands defer to AppCommands, and closing asks for confirmation when settings
 * are unsaved.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;
using System.Reflection;
using System.IO;

namespace VelroZa
{
  public partial class SettingsWindow : Window
  {
    public const ushort DEFAUT_PORT = 52000;
    public const ushort PORT_RANGE_SIZE = 10;

    // WPF dependency properties

    public static DependencyProperty CanSaveProperty =
        DependencyProperty.Register("CanSave", typeof(Boolean), typeof(SettingsWindow),
          new PropertyMetadata(false));

    /// <summary>
    /// Default values: Start and Close begin enabled, while Save, Stop and Restart begin disabled.
    /// </summary>
    public static DependencyProperty CanStartProperty =
        DependencyProperty.Register("CanStart", typeof(Boolean), typeof(SettingsWindow),
          new PropertyMetadata(true));

    public static DependencyProperty CanStopProperty =
       DependencyProperty.Register("CanStop", typeof(Boolean), typeof(SettingsWindow),
         new PropertyMetadata(false));

    public static DependencyProperty CanRestartProperty =
        DependencyProperty.Register("CanRestart", typeof(Boolean), typeof(SettingsWindow),
          new PropertyMetadata(false));

    public static DependencyProperty CanCloseProperty =
        DependencyProperty.Register("CanClose", typeof(Boolean), typeof(SettingsWindow),
          new PropertyMetadata(true));


    /// <summary>
    /// Directory of the entry assembly, used to build the help file path.
    /// </summary>
    private String m_strExeDir;

    // Flags to save connection state
    private bool m_AwaitingConnection;
    /// <summary>
    /// When false, closing skips the unsaved-settings prompt.
    /// </summary>
    private bool m_ConfirmClose;

    public CServerSettingsGUI SettingsGUI { get { return m_SettingsGUI; } }

    public bool ConfirmClose
    {
      get { return m_ConfirmClose; }
      set { m_ConfirmClose = value; }
    }

    
    public SettingsWindow()
    {
      m_ConfirmClose = true;

      DataContext = new CServerSettings();
      // Starts as true so that the first Refresh that finds the service running and the client
      // connected requests the settings.
      m_AwaitingConnection = true;

      // InitializeComponent runs while holding the monitor on Program.LogEntries, so any other
      // code locking that object waits until the controls are built.
      Monitor.Enter(Program.LogEntries);
      InitializeComponent();
      Monitor.Exit(Program.LogEntries);

      // Each subscription made here has a matching removal in Unloaded, so the service manager and
      // network client stop calling into this window once it is unloaded.
      Loaded += (o, e) =>
      {
        ServerServiceManager.ServiceStatusChanged += OnServiceStatusChanged;
        Program.NetClient.SettingsReceived += OnSettingsReceived;
        Program.NetClient.Connected += OnConnected;
        Program.NetClient.Disconnected += OnDisconnected;
        m_SettingsGUI.SetupEventHandlers(true);
        m_TrafficGUI.SetupEventHandlers(true);
        m_LogGUI.SetupEventHandlers(true);
        // Applies the current state straight away, since no status or connection event may fire
        // after loading.
        Refresh();
      };
      Unloaded += (o, e) =>
      {
        ServerServiceManager.ServiceStatusChanged -= OnServiceStatusChanged;
        Program.NetClient.SettingsReceived -= OnSettingsReceived;
        Program.NetClient.Connected -= OnConnected;
        Program.NetClient.Disconnected -= OnDisconnected;
        m_SettingsGUI.SetupEventHandlers(false);
        m_TrafficGUI.SetupEventHandlers(false);
        m_LogGUI.SetupEventHandlers(false);
      };
      // TabControl builds only the selected tab's content, so selecting and laying out each tab in
      // turn makes every tab's content exist once; the original selection is then restored.
      m_BaseTabControl.Loaded += (o, e) =>
        {
          int selectedIdx = m_BaseTabControl.SelectedIndex;
          for (int i = 0; i < m_BaseTabControl.Items.Count; ++i )
          {
            m_BaseTabControl.SelectedIndex = i;
            m_BaseTabControl.UpdateLayout();
          }
          m_BaseTabControl.SelectedIndex = selectedIdx;
        };

      m_strExeDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
    }

    // Network Client events
    void OnConnected(object sender, EventArgs e)
    {
      Refresh();
    }

    void OnDisconnected(object sender, EventArgs e)
    {
      Refresh();
    }

    void OnSettingsReceived(CServerSettings aSettings)
    {
      // Replacing DataContext rebinds every binding to the received settings object.
      DataContext = aSettings;

      m_ServiceNotRunningLbl.Visibility = Visibility.Hidden;
      m_BaseTabControl.Visibility = Visibility.Visible;
      // The UAC menu item stays usable only while settings are loaded; Refresh disables it again
      // when the connection or service drops.
      mEnableUACItm.IsEnabled = true;
    }

    /// <summary>
    /// Recomputes command availability and decides whether the tabs can be shown and whether
    /// settings must be requested.
    /// </summary>
    void Refresh()
    {
      // Refresh command manager so that CanExec is recalculated.
      CommandManager.InvalidateRequerySuggested();
      // Check conditions to request the settings
      if (ServerServiceManager.ServiceStatus != ServiceControllerStatus.Running
          || !Program.NetClient.IsConnected)
      {
        // If not meeting conditions, hide tabs and show service unresponsive message
        m_ServiceNotRunningLbl.Visibility = Visibility.Visible;
        m_BaseTabControl.Visibility = Visibility.Hidden;
        // Re-arms the request so that settings are fetched again after the next reconnection.
        m_AwaitingConnection = true;
        mEnableUACItm.IsEnabled = false;
      }
      else
      {
        // Meeting conditions to connect: request the settings
        if (m_AwaitingConnection)
        {
          // Cleared before the request, so further Refresh calls from connect and status events
          // send no second request until the condition fails again.
          m_AwaitingConnection = false;
          Program.NetClient.BeginGetSettings();
        }
      }
    }

    void m_SettingsWnd_Closing(object sender, CancelEventArgs e)
    {
      if (m_SettingsGUI.HasUnsavedSettings() && m_ConfirmClose)
      {
        // The close is cancelled only when the user answers No; Yes lets the window close and
        // discards the edits.
        e.Cancel = MessageBox.Show(Program.SettingsWnd,
          "There are unsaved settings that will be lost if window is closed. Close anyway?",
          "Confirm close", MessageBoxButton.YesNo) == MessageBoxResult.No;
      }
    }


    void OnServiceStatusChanged(object sender, ValueChangedEventArgs<ServiceControllerStatus> e)
    {
      Refresh();
    }

    private void mStartCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = AppCommands.CanExecuteStart();
    }

    private void mStartCmd_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      AppCommands.ExecuteStart();
    }

    private void mStopCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = AppCommands.CanExecuteStop();
    }

    private void mStopCmd_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      AppCommands.ExecuteStop();
    }

    private void mRestartCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = AppCommands.CanExecuteRestart();
    }

    private void mRestartCmd_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      AppCommands.ExecuteRestart();
    }

    private void mCloseCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      // Closing is always allowed; any unsaved-settings check happens in the Closing handler.
      e.CanExecute = true;
    }

    private void mCloseCmd_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      Close();
    }

    private void mCloseMenuItm_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }

    private void mExitMenuItm_Click(object sender, RoutedEventArgs e)
    {
      // Unlike the Close handlers, this ends the whole program through Program.Exit.
      Program.Exit();
    }

    private void m_btnClose_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }

    private void m_MenuContents_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        // A Win32Exception, for example when the file cannot be opened, gets a generic message; a
        // FileNotFoundException shows its own message.
        Process.Start(m_strExeDir + "\\IxnoRix.chm");
      }
      catch (System.ComponentModel.Win32Exception)
      {
        MessageBox.Show("Cannot open the help file.", "Error", MessageBoxButton.OK);
      }
      catch (System.IO.FileNotFoundException exc)
      {
        MessageBox.Show(exc.Message, "Error", MessageBoxButton.OK);
      }
    }

    private void m_MenuWebsite_Click(object sender, RoutedEventArgs e)
    {
      Process.Start("www.vendor.example");
    }

    private void m_MenuAbout_Click(object sender, RoutedEventArgs e)
    {
      AboutWnd tAboutWnd = new AboutWnd();
      tAboutWnd.Owner = this;
      tAboutWnd.WindowStartupLocation = WindowStartupLocation.CenterOwner;
      tAboutWnd.ShowDialog();
    }

    private void m_This_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      // F1 opens the same help file as the Contents menu item, with the same error handling.
      if (e.Key == Key.F1)
      {
        try
        {
          Process.Start(m_strExeDir + "\\IxnoRix.chm");
        }
        catch (System.ComponentModel.Win32Exception)
        {
          MessageBox.Show("Cannot open the help file.", "Error", MessageBoxButton.OK);
        }
        catch (System.IO.FileNotFoundException exc)
        {
          MessageBox.Show(exc.Message, "Error", MessageBoxButton.OK);
        }
      }
    }
  }
}
