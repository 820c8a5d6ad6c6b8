using System.Drawing;

namespace VelroZa.Properties
{
    /// <summary>
    /// The program's embedded resources. CloudIcon.png is a blank placeholder for the tray icon.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap CloudIcon
        {
            get { return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("VelroZa.Properties.CloudIcon.png")); }
        }
    }
}
