using Renvatix.PrintBridge.App.Hosting;
using Renvatix.PrintBridge.App.Tray;

namespace Renvatix.PrintBridge.App;

/// <summary>
/// PrintBridge ajan giriş noktası: web uçlarını başlatır ve tepsi simgesini gösterir.
/// Kullanıcı başına tek örnek çalışır; ikinci açılış yalnız durum sayfasını açar.
/// </summary>
internal static class Program
{
    /// <summary>Otomatik başlatmanın durum sayfasını açılışta açmamasını sağlayan komut satırı anahtarı.</summary>
    internal const string BackgroundArgument = "--arka-plan";

    [STAThread]
    private static void Main(string[] args)
    {
        // The background switch is the agent's own flag, so it is stripped before the rest reach
        // the web host configuration.
        string[] webHostArgs = args
            .Where(a => !string.Equals(a, BackgroundArgument, StringComparison.OrdinalIgnoreCase))
            .ToArray();

        // Web uygulamasını kur, henüz dinlemeye açma.
        var (builder, listen) = AjanHost.Hazirla(webHostArgs, AppDataPaths.ForCurrentPlatform());

        // On non-Windows the user name is appended so each user gets a separate lock under a
        // global name.
        string mutexName = OperatingSystem.IsWindows()
            ? "Local\\Tapis.PrintBridge"
            : "Global\\Tapis.PrintBridge." + Environment.UserName;
        // The mutex is held for the whole of Main; disposing it at exit lets the next launch
        // become the primary copy.
        using var mutex = new Mutex(true, mutexName, out bool createdNew);
        if (!createdNew)
        {
            // A second launch only opens the running copy's status page; the listen info comes
            // from configuration, since this copy never binds.
#if WINDOWS
            TrayApplicationContext.OpenInBrowser(listen.DurumUrl);
#else
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo { FileName = listen.DurumUrl, UseShellExecute = true });
#endif
            return;
        }

        // The app is built and started only after the lock is won, so a second copy never tries to
        // bind the same ports.
        WebApplication app = builder.Build();
        AjanHost.HatKur(app);
        app.StartAsync().GetAwaiter().GetResult();

#if WINDOWS
        ApplicationConfiguration.Initialize();
        // Autostart passes the background switch, so a login start shows no status page; a manual
        // start does.
        bool durumuAc = !args.Contains(BackgroundArgument, StringComparer.OrdinalIgnoreCase);
        using (var tray = new TrayApplicationContext(listen, durumuAc))
        {
            System.Windows.Forms.Application.Run(tray);
        }
        // Run returns when the tray exits; the web host is then stopped before the mutex is
        // released.
        app.StopAsync().GetAwaiter().GetResult();
#else
        // Without the tray the host runs until Ctrl+C or SIGTERM.
        app.WaitForShutdown();
#endif
    }
}
