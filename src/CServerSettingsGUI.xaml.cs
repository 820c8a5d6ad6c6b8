/*
 * Provides an editor for server settings that works on a live settings object bound as the
 * DataContext. It keeps a copy of that object as a baseline, which tells it whether anything is
 * unsaved. Save sends the settings through Program.NetClient and blocks further saves until the
 * acknowledgement arrives; the acknowledgement then refreshes the baseline and can trigger a
 * restart. Settings received from the network replace both the object and the baseline, but only
 * after SetupEventHandlers(true) has subscribed to those events. Text boxes register themselves as
 * they load, so the save commands and the user-name validator can check every visible input. The
 * user list has remove images with hover and press highlights.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace VelroZa
{
    public partial class CServerSettingsGUI : UserControl
    {
        /// <summary>
        /// Shared by every instance; these brushes show the hover and pressed states on the border
        /// around a user's remove image.
        /// </summary>
        private static readonly Brush m_MouseOverBackground = new SolidColorBrush(Color.FromArgb(75, 240, 150, 150));
        private static readonly Brush m_MouseOverBorder = new SolidColorBrush(Color.FromArgb(240, 240, 30, 30));
        private static readonly Brush m_PressedBackground = new SolidColorBrush(Color.FromArgb(128, 240, 100, 100));
        private static readonly Brush m_PressedBorder = new SolidColorBrush(Color.FromArgb(255, 255, 0, 0));
        /// <summary>
        /// Holds the element that got the mouse press. A remove only counts when the release
        /// happens on this same element.
        /// </summary>
        private object m_MouseDownImg;
        /// <summary>
        /// Holds the text boxes now loaded. The same collection is handed to the validator, so its
        /// contents change as the visual tree changes.
        /// </summary>
        private ObservableCollection<TextBox> m_TextBoxes;
        public CServerSettings Settings
        {
            get { return m_Settings; }
            // Unsubscribes from the old object before switching, so it stops triggering command
            // re-queries. Copies the new object as the unsaved-changes baseline and makes it the
            // DataContext for all bindings. Assigning null clears the DataContext but leaves the
            // old baseline in place.
            set
            {
                if (m_Settings != null)
                {
                    m_Settings.PropertyChanged -= OnSettingsPropertyChanged;
                }
                m_Settings = value;
                if (m_Settings != null)
                {
                    m_SettingsBackup = new CServerSettings(m_Settings);
                    m_Settings.PropertyChanged += OnSettingsPropertyChanged;
                }
                DataContext = m_Settings;
            }
        }

        //Change label to yellow color w/ message if setting changes while program is running
        private bool RestartWarningIsVisible
        {
            // A non-null background is the only flag, so this reads false before the control is
            // loaded.
            get { return IsLoaded && m_RestartServerBorder.Background != null; }
            set
            {
                // Does nothing before load, so the warning can only appear once the control is on
                // screen.
                if (!IsLoaded) return;
                if (value)
                {
                    m_RestartServerBorder.Background = new SolidColorBrush(Colors.LightYellow);
                    m_RestartServerBorder.BorderBrush = new SolidColorBrush(Colors.Black);
                    m_WarningTextBlock.Text = "Changes won't take effect until server is restarted.";
                }
                else
                {
                    m_RestartServerBorder.Background = null;
                    m_RestartServerBorder.BorderBrush = null;
                    m_WarningTextBlock.Text = String.Empty;
                }
            }
        }
        private CServerSettings m_Settings;
        private CServerSettings m_SettingsBackup;
        /// <summary>
        /// Set by Save and cleared only by OnSetSettingsACK. While set, both save commands stay
        /// disabled.
        /// </summary>
        private bool m_SetSettingsACKPending;
        /// <summary>
        /// Set only by the save-and-restart command. OnSetSettingsACK reads it and clears it.
        /// </summary>
        private bool m_RestartPending;
        /// <summary>
        /// Created on the first rejected character and reset to null when it closes, so each new
        /// burst of bad input builds a fresh tooltip.
        /// </summary>
        private ToolTip m_InvalidStationNameCharTooltip;

        public CServerSettingsGUI( )
        {
            // Assigned before InitializeComponent so the DataContext and baseline exist when the
            // XAML bindings are created.
            Settings = new CServerSettings();
            m_TextBoxes = new ObservableCollection<TextBox>();
            // Must run before the resource lookups that follow, because the validator resource is
            // defined in the XAML.
            InitializeComponent();

            //Hook up static callback validation function with visual textboxes
            ((ValidUserNameRule)Resources["m_UserValidator"]).UserList = UserCollection;
            ((ValidUserNameRule)Resources["m_UserValidator"]).InputBoxes = m_TextBoxes;
        }
        internal void SetupEventHandlers( Boolean aEnable )
        {
            // Removal with a new delegate works because delegates compare equal by target and
            // method. Calls must be paired, since enabling twice subscribes twice.
            if( aEnable )
            {
                //if the user is manually saving local changes we want to be sure the settings 
                //arnt overwritten while changes are in progress
                Program.NetClient.SettingsReceived += new NetworkClient.SettingsReceivedEventHandler( OnSettingsReceived );
                Program.NetClient.SetSettingsACK += new NetworkClient.SetSettingsEventHandler( OnSetSettingsACK );
            }
            else
            {
                Program.NetClient.SettingsReceived -= new NetworkClient.SettingsReceivedEventHandler( OnSettingsReceived );
                Program.NetClient.SetSettingsACK -= new NetworkClient.SetSettingsEventHandler( OnSetSettingsACK );
            }
        }
        public Boolean HasUnsavedSettings()
        {
            // Relies on CServerSettings.Equals to compare the current settings with the copy taken
            // at the last load or acknowledgement.
            return !m_SettingsBackup.Equals( m_Settings );
        }
        private Collection<CUserDesc> UserCollection
        {
            // Reads through DataContext, so it follows whatever object Settings was last given.
            get { return ((CServerSettings)DataContext).Users; }
        }
        private void Save()
        {
            // Set before the request is sent, so the next command re-query already disables
            // saving.
            m_SetSettingsACKPending = true;
            Program.NetClient.BeginSetSettings( (CServerSettings)DataContext );
        }
        private void mSaveCmd_CanExecute( object sender, CanExecuteRoutedEventArgs e )
        {

            // Saving needs three things: a connection, changes against the baseline, and no
            // acknowledgement still pending.
            e.CanExecute = Program.NetClient.IsConnected && HasUnsavedSettings() && !m_SetSettingsACKPending;
            if( e.CanExecute )
            {
                // Pushes the text of boxes that lack focus into the source, so validation runs on
                // what is on screen. The focused box is skipped so a half-typed value isn't
                // committed. The first box with an error disables the command.
                foreach( TextBox c in m_TextBoxes )
                {
                    if( !c.IsKeyboardFocused )
                    {
                        BindingExpression exp = c.GetBindingExpression( TextBox.TextProperty );
                        exp.UpdateSource();
                    }
                    if( Validation.GetHasError( c ) )
                    {
                        e.CanExecute = false;
                        break;
                    }
                }
                
            }
            // The warning therefore shows exactly when there are valid unsaved changes that could
            // be saved, whether this is reached directly or from the save-and-restart check.
            RestartWarningIsVisible = e.CanExecute;
        }
        private void mSaveCmd_Executed( object sender, ExecutedRoutedEventArgs e )
        {
            Save();
        }
        private void mSaveAndRestartCmd_CanExecute( object sender, CanExecuteRoutedEventArgs e )
        {
            // Reuses every save condition, and with them the warning update, then also requires
            // that a restart is currently allowed.
            mSaveCmd_CanExecute( sender, e );
            if( e.CanExecute )
            {
                e.CanExecute = AppCommands.CanExecuteRestart();
            }
        }
        private void mSaveAndRestartCmd_Executed( object sender, ExecutedRoutedEventArgs e )
        {
            // Set before Save so the acknowledgement handler knows to restart afterwards.
            m_RestartPending = true;
            Save();
        }
        private void m_BtnSetDefault_Click( object sender, RoutedEventArgs e )
        {
            m_CbPort.SelectedIndex = m_Settings.DefaultPortIndex;
        }
        private void OnSettingsPropertyChanged( object sender, PropertyChangedEventArgs e )
        {
            // Any bound setting change makes WPF ask the save commands again whether they can run.
            CommandManager.InvalidateRequerySuggested();
        }
        private void OnSettingsReceived( CServerSettings aSettings )
        {
            // Replaces the settings and the baseline, so local edits are discarded. The validator
            // is pointed at the new user collection because it still refers to the old one. The
            // grid is enabled once settings have arrived.
            Settings = aSettings;
            ((ValidUserNameRule)Resources["m_UserValidator"]).UserList = UserCollection;
            mServerSettingsGrid.IsEnabled = true;
        }
        private void OnSetSettingsACK()
        {
            m_SetSettingsACKPending = false;
            // A fresh baseline makes HasUnsavedSettings false until the next edit.
            m_SettingsBackup = new CServerSettings( m_Settings );
            if( m_RestartPending )
            {
                m_RestartPending = false;
                AppCommands.ExecuteRestart();
            }
        }

        //UI Event handling for User list treeview
        private void Image_MouseDown( object sender, MouseButtonEventArgs e )
        {
            Border bd;
            m_MouseDownImg = e.Source;
            if( TryFindImageBorder( e.Source, out bd ) )
            {
                bd.Background = m_PressedBackground;
                bd.BorderBrush = m_PressedBorder;
            }
        }
        private void Image_MouseUp( object sender, MouseButtonEventArgs e )
        {
            Border bd;
            if( TryFindImageBorder( e.Source, out bd ) )
            {
                bd.Background = m_MouseOverBackground;
                bd.BorderBrush = m_MouseOverBorder;
            }
            // The item is removed only when press and release land on the same image. The image's
            // DataContext is the user entry it belongs to.
            if( Object.ReferenceEquals( m_MouseDownImg, e.Source ) )
            {
                FrameworkElement fe = e.Source as FrameworkElement;
                CUserDesc CUser = fe.DataContext as CUserDesc;
                if( CUser != null )
                {
                    UserCollection.Remove( CUser );
                }
            }
            m_MouseDownImg = null;
        }
        private void Image_MouseEnter( object sender, MouseEventArgs e )
        {
            Border bd;
            if( TryFindImageBorder( e.Source, out bd ) )
            {
                bd.BorderThickness = new Thickness( 1 );
                // Moving back onto an image that is still held down restores the pressed look
                // instead of the hover look.
                if( Object.ReferenceEquals( m_MouseDownImg, e.Source ) )
                {
                    bd.Background = m_PressedBackground;
                    bd.BorderBrush = m_PressedBorder;
                }
                else
                {
                    bd.Background = m_MouseOverBackground;
                    bd.BorderBrush = m_MouseOverBorder;
                }
            }
        }
        private void Image_MouseLeave( object sender, MouseEventArgs e )
        {
            Border bd;
            if( TryFindImageBorder( e.Source, out bd ) )
            {
                bd.Background = Brushes.Transparent;
                bd.BorderBrush = Brushes.Transparent;
            }
        }
        private void m_BtnAdd_Click( object sender, RoutedEventArgs e )
        {
            CUserDesc CUser;
            // Finds the smallest key not in use, counting up from 1. For example, with keys {1, 2,
            // 4} it passes over 1 and 2 and picks 3.
            uint lIdx = 1;
            //get the first available index
            while( UserCollection.Where( aUser => aUser.Key == lIdx ).Count() > 0 )
            {
                lIdx++;
            }
            CUser = new CUserDesc( 1, lIdx, String.Empty );
            UserCollection.Add( CUser );
            m_ListBoxUsers.ScrollIntoView( CUser );
        }
        private void m_BtnClear_Click( object sender, RoutedEventArgs e )
        {
            ((CServerSettings)DataContext).Users.Clear( );
        }
        private void m_TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            //re-evaluate save button
            CommandManager.InvalidateRequerySuggested();
        }
        private void m_TextBox_KeyUp(object sender, KeyEventArgs e)
        {
            TextBox txt = (TextBox)e.Source;
            if (txt.IsReadOnly) return;
            // Return or Escape moves focus onward. The box then loses focus, which re-evaluates
            // the save commands.
            if (e.Key == Key.Return || e.Key == Key.Escape)
            {
                txt.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }
        private void TextBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Uses OriginalSource because the handler sees Loaded events routed up from text boxes
            // inside templates.
            TextBox txt = (TextBox)e.OriginalSource;
            m_TextBoxes.Add(txt);
        }
        private void TextBox_Unloaded(object sender, RoutedEventArgs e)
        {
            TextBox txt = (TextBox)e.OriginalSource;
            // Removes the box first, then pushes the text of the remaining boxes so a half-typed
            // new user still counts when leaving the tab.
            m_TextBoxes.Remove(txt);
            //re-evaluate save button if user is typing in new user when they move to next tab/server.
            foreach (TextBox eachTxt in m_TextBoxes)
            {
                BindingExpression exp = eachTxt.GetBindingExpression( TextBox.TextProperty );
                exp.UpdateSource();
                
            }
            CommandManager.InvalidateRequerySuggested();
        }
        private static Boolean TryFindImageBorder(object aSource, out Border aBorder)
        {
            aBorder = null;
            DependencyObject dObj = aSource as DependencyObject;
            // Walks up the logical tree to the nearest Border. Returns false when the source is
            // not a DependencyObject or has no Border above it.
            while (dObj != null && !(dObj is Border))
            {
                dObj = LogicalTreeHelper.GetParent(dObj);
            }
            aBorder = dObj as Border;
            return aBorder != null;
        }

        private void m_StationNameTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            //All name characters must be within (0 - 127) ASCII subset
            string text = e.Text;
            // One character above 127 rejects the whole input chunk, because marking the event
            // handled stops the text from being inserted.
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c > 127) //c is non-ascii
                {
                    //Prepare Tooltip for when event is hadled and text is not added to textbox
                    if ( m_InvalidStationNameCharTooltip == null )
                    {
                        m_InvalidStationNameCharTooltip = new ToolTip();
                        m_InvalidStationNameCharTooltip.Content = "Invalid characters detected";
                        m_InvalidStationNameCharTooltip.Background = new SolidColorBrush(Color.FromArgb(0xCC,0xFF,0xC8,0xC8));
                        m_InvalidStationNameCharTooltip.Placement = PlacementMode.Right;
                        m_InvalidStationNameCharTooltip.PlacementTarget = m_StationNameTextBox;
                        m_InvalidStationNameCharTooltip.IsOpen = true;
                        m_InvalidStationNameCharTooltip.StaysOpen = false;
                        m_InvalidStationNameCharTooltip.Closed += OnInvalidStationNameTooltipClosed;
                    }
                    e.Handled = true;
                }
            }
            //hide toolt tip
            if (!e.Handled && m_InvalidStationNameCharTooltip != null)
            {
                m_InvalidStationNameCharTooltip.IsOpen = false;
            }
        }

        private void OnInvalidStationNameTooltipClosed(object sender, RoutedEventArgs e)
        {
            if (m_InvalidStationNameCharTooltip != null)
            {
                // Unsubscribes before dropping the reference, so the discarded tooltip holds no
                // handler back to this control.
                m_InvalidStationNameCharTooltip.Closed -= OnInvalidStationNameTooltipClosed;
                m_InvalidStationNameCharTooltip = null;
            }
        }
    }
}
