/*
 * Fills the About window with the executing assembly's name and version, and closes the window
 * when OK is clicked.
 */
using System.Reflection;
using System.Windows;

namespace VelroZa
{
  public partial class AboutWnd : Window
  {
    public AboutWnd()
    {
      InitializeComponent();

      AssemblyName tName = Assembly.GetExecutingAssembly().GetName();
      m_NameTB.Text = tName.Name;
      m_VersionTB.Text = "Version " + tName.Version;
    }

    private void m_btnOK_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }
  }
}
