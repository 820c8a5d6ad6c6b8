/*
 * Makes the application single-instance: the first launch runs Program.Run, and later launches are
 * passed to the running instance.
 */
namespace VelroZa
{
    public class SingleInstanceApplicationWrapper : Microsoft.VisualBasic.ApplicationServices.WindowsFormsApplicationBase
	{
		public SingleInstanceApplicationWrapper()
		{
			IsSingleInstance = true;
		}
		protected override bool OnStartup(Microsoft.VisualBasic.ApplicationServices.StartupEventArgs e)
		{
			Program.Run();
			// Returning false skips the base message loop once Program.Run returns.
			return false;
		}
		protected override void OnStartupNextInstance(Microsoft.VisualBasic.ApplicationServices.StartupNextInstanceEventArgs e)
        {
        }
    }
}
