/*
 * Applies process-wide WinForms settings (visual styles, default text rendering, system-aware
 * DPI); Program calls it before it creates the tray context.
 */
namespace Renvatix.PrintBridge.App;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.SetHighDpiMode(
            System.Windows.Forms.HighDpiMode.SystemAware
        );
    }
}
