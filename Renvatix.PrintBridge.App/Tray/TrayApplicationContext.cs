/*
 * Provides the Windows tray UI: a NotifyIcon whose menu shows the listening ports and offers
 * status, start-at-login, the install folder and exit. Exit calls ExitThread, which ends
 * Application.Run in Program; disposal then hides and frees the icon. Program also reuses
 * OpenInBrowser when a second copy is launched.
 */
using System.Diagnostics;
using Renvatix.PrintBridge.App.Hosting;
using WinForms = System.Windows.Forms;

namespace Renvatix.PrintBridge.App.Tray;

/// <summary>
/// Ajanın Windows'taki tek arayüzü: tepsi simgesi, port satırı ve komutlar
/// (Durum, Bilgisayar açılınca başlat, Ayar klasörünü aç, Çıkış).
/// </summary>
public sealed class TrayApplicationContext : WinForms.ApplicationContext
{
    private readonly WinForms.NotifyIcon _icon;
    private readonly BridgeListenInfo _listen;

    public TrayApplicationContext(BridgeListenInfo listen, bool durumuAc)
    {
        _listen = listen;
        // HttpPort 8080 with HttpsPort 8443 gives ":8080 / :8443"; with no HTTPS port it is just
        // ":8080".
        var uclar =
            listen.HttpsPort is { } https
                ? $":{listen.HttpPort} / :{https}"
                : $":{listen.HttpPort}";

        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add(
            new WinForms.ToolStripMenuItem($"PrintBridge — {uclar}")
            {
                Enabled = false,
            }
        );
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add(
            new WinForms.ToolStripMenuItem(
                "Durum",
                image: null,
                (_, _) => OpenInBrowser(_listen.DurumUrl)
            )
        );
        // The tick starts from the registry, and it is set before the handler is attached, so
        // construction itself writes nothing.
        var autoStart = new WinForms.ToolStripMenuItem("Bilgisayar açılınca başlat")
        {
            CheckOnClick = true,
            Checked = AutoStartManager.IsEnabled(),
        };
        // CheckOnClick toggles Checked first, and this handler then mirrors the new state into the
        // Run key.
        autoStart.CheckedChanged += (_, _) =>
        {
            if (autoStart.Checked)
            {
                AutoStartManager.Enable();
            }
            else
            {
                AutoStartManager.Disable();
            }
        };
        menu.Items.Add(autoStart);
        menu.Items.Add(
            new WinForms.ToolStripMenuItem("Ayar klasörünü aç", image: null, (_, _) => OpenFolder())
        );
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add(
            new WinForms.ToolStripMenuItem("Çıkış", image: null, (_, _) => ExitThread())
        );

        _icon = new WinForms.NotifyIcon
        {
            Icon = TrayIcons.Load(),
            Text = "PrintBridge",
            Visible = true,
            ContextMenuStrip = menu,
        };
        _icon.DoubleClick += (_, _) => OpenInBrowser(_listen.DurumUrl);
        // The balloon is shown on every start, including background starts at login.
        _icon.ShowBalloonTip(
            3000,
            "PrintBridge çalışıyor",
            "Durum için tepsi simgesine çift tıklayın.",
            WinForms.ToolTipIcon.Info
        );
        if (durumuAc)
        {
            OpenInBrowser(_listen.DurumUrl);
        }
    }

    /// <summary>
    /// First tries launching msedge with an --app argument for a chrome-less window. If that start
    /// throws, the URL is handed to the shell's default handler; an exception from that second
    /// attempt is not caught here.
    /// </summary>
    public static void OpenInBrowser(string url)
    {
        try
        {
            Process.Start(
                new ProcessStartInfo
                {
                    FileName = "msedge",
                    Arguments = "--app=" + url,
                    UseShellExecute = true,
                }
            );
        }
        catch
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
    }

    /// <summary>
    /// Opens the application's base directory, the same folder where TrayIcons looks for Assets, in
    /// the shell.
    /// </summary>
    private static void OpenFolder()
    {
        try
        {
            Process.Start(
                new ProcessStartInfo
                {
                    FileName = AppContext.BaseDirectory,
                    UseShellExecute = true,
                }
            );
        }
        catch
        {
            // Klasör açılamasa da menü çalışmaya devam eder.
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Hiding the icon before disposing it removes it from the tray at once instead of
            // leaving a stale icon.
            _icon.Visible = false;
            _icon.Dispose();
        }
        base.Dispose(disposing);
    }
}
