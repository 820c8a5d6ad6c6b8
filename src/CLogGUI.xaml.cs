using System.Windows.Controls;

namespace VelroZa
{
	public partial class CLogGUI : UserControl
	{
		public CLogGUI()
		{
			InitializeComponent();
			m_LogListView.ItemsSource = Program.LogEntries;
		}

		/// <summary>
		///	# true: attaches the handler to the network client
		///	# false: detaches it
		/// </summary>
		internal void SetupEventHandlers(bool aEnable)
		{
			if (aEnable)
				Program.NetClient.LogEntryReceived += OnLogEntryReceived;
			else
				Program.NetClient.LogEntryReceived -= OnLogEntryReceived;
		}

		/// <summary>
		///	# Program adds the entry first, so the newest entry is the last item.
		/// </summary>
		void OnLogEntryReceived(TLogEntry aEntry)
		{
			if (m_LogListView.Items.Count > 0)
				m_LogListView.ScrollIntoView(m_LogListView.Items[m_LogListView.Items.Count - 1]);
		}
	}
}
