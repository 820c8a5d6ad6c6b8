/*
 * Enables Windows Forms visual styles and default text rendering, then passes the command-line
 * arguments to a single-instance application wrapper.
 */
using System;

namespace VelroZa
{
  public class Startup
  {
    [STAThread]
    public static void Main(String[] args)
    {
      System.Windows.Forms.Application.EnableVisualStyles();
      System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
      SingleInstanceApplicationWrapper wrapper = new SingleInstanceApplicationWrapper();
      wrapper.Run(args);
    }
  }
}
