namespace Renvatix.PrintBridge.App.Tray;

/// <summary>Tepsi simgesi: paketlenmiş .ico varsa o, yoksa sistemin uygulama simgesi.</summary>
internal static class TrayIcons
{
    public static System.Drawing.Icon Load()
    {
        string ico = Path.Combine(AppContext.BaseDirectory, "Assets", "printbridge.ico");
        // Without the bundled file, the stock application icon is used so the tray always shows
        // something.
        return File.Exists(ico)
            ? new System.Drawing.Icon(ico)
            : System.Drawing.SystemIcons.Application;
    }
}
