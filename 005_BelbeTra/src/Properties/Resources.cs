namespace BelbeTra.Properties
{
    // The program's resources. tray_logo.ico beside this file is a blank placeholder icon,
    // embedded in the assembly under the name read below.
    internal static class Resources
    {
        internal static System.Drawing.Icon tray_logo =>
            new System.Drawing.Icon(typeof(Resources).Assembly.GetManifestResourceStream("BelbeTra.Properties.tray_logo.ico"));
    }
}
