/*
 * Builds the agent's web host in two stages. Hazirla reads options and user settings, registers
 * core and platform printing services, and binds Kestrel to loopback on the HTTP port, adding the
 * HTTPS port only when a certificate resolves. HatKur then installs the middleware chain and maps
 * the WebSocket, version and health endpoints. Program calls Hazirla, takes the single-instance
 * lock, and only then builds the app and calls HatKur, so only the copy that wins the lock binds
 * ports. The returned BridgeListenInfo is also registered as a singleton so services can read
 * which ports are open.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Renvatix.PrintBridge.Core.Configuration;
using Renvatix.PrintBridge.Core.DependencyInjection;
using Renvatix.PrintBridge.Core.Printing;
using Renvatix.PrintBridge.App.WebSocketBridge;
using Renvatix.PrintBridge.Core.Security;
using Renvatix.PrintBridge.Core.Contracts;

namespace Renvatix.PrintBridge.App.Hosting;

/// <summary>
/// Ajanın web katmanı: yalnız loopback'te dinler; bütün uçlar <see cref="AjanKapisi"/>
/// ve dinamik CORS ara katmanı arkasındadır.
/// </summary>
public static class AjanHost
{
    public static (WebApplicationBuilder Builder, BridgeListenInfo Listen) Hazirla(
        string[] args,
        AppDataPaths veri)
    {
        var builder = WebApplication.CreateBuilder(
            new WebApplicationOptions
            {
                Args = args,
                ContentRootPath = AppContext.BaseDirectory,
            }
        );

        using ILoggerFactory bootLoggerFactory = LoggerFactory.Create(l => l.AddConsole());
        ILogger bootLogger = bootLoggerFactory.CreateLogger("PrintBridge");
        // These options are bound straight from configuration (appsettings, environment,
        // arguments), so the ports and HTTPS settings used for binding below do not go through the
        // PostConfigure step registered further down; that step affects only options resolved
        // through DI.
        PrintBridgeOptions options =
            builder.Configuration.GetSection("PrintBridge").Get<PrintBridgeOptions>()
            ?? new PrintBridgeOptions();
        // User settings are read once at startup and captured by the PostConfigure closure, so
        // changes to the file take effect only on the next launch.
        var kullanici = KullaniciAyarlari.Oku(veri.UserSettingsFile, bootLogger);

        builder.Services.AddPrintBridgeCore(builder.Configuration);
        builder
            .Services.AddOptions<PrintBridgeOptions>()
            .PostConfigure(o =>
            {
                o.ProfilesFilePath = veri.Resolve(o.ProfilesFilePath);
                // The list is replaced, not merged, so origins supplied through environment or
                // command line are dropped in favour of the packaged file before kullanici.Uygula
                // runs.
                o.AllowedOrigins = PaketOriginleri();
                kullanici.Uygula(o);
            });
        builder.Services.AddSingleton(veri);
        builder.Services.AddSingleton<OriginAllowlist>();
        RegisterPrinting(builder.Services);

        X509Certificate2? httpsCert = HttpsCertificate.Resolve(options.Https, bootLogger);
        if (httpsCert is null)
        {
            bootLogger.LogWarning(
                "HTTPS sertifikası yok; yalnızca http://127.0.0.1:{Port} dinleniyor.",
                options.HttpPort
            );
        }
        // HttpsPort is left null when no certificate resolved; for example, HttpPort 8080 with no
        // certificate gives (8080, null), so consumers can tell that HTTPS is not listening.
        var listen = new BridgeListenInfo(options.HttpPort, httpsCert is not null ? options.HttpsPort : null);
        builder.Services.AddSingleton(listen);

        builder.WebHost.ConfigureKestrel(k =>
        {
            // Handing Kestrel an empty configuration means endpoint entries in app configuration
            // add no listeners; only the ListenLocalhost calls below bind.
            k.Configure(new ConfigurationBuilder().Build());
            k.ListenLocalhost(options.HttpPort);
            if (httpsCert is not null)
            {
                k.ListenLocalhost(
                    options.HttpsPort,
                    lo =>
                    {
                        // The HTTPS endpoint speaks HTTP/1.1 only, so the WebSocket at /ws/print
                        // is reached through the classic Upgrade handshake.
                        lo.Protocols = HttpProtocols.Http1;
                        lo.UseHttps(httpsCert);
                    }
                );
            }
        });
        return (builder, listen);
    }

    /// <summary>Uçlar: imzalı WebSocket, sürüm sorgusu ve sağlık sayfası.
    /// İmza sertifikası yoksa açılışta kritik günlük yazılır; imzalı emirler reddedilir.</summary>
    public static void HatKur(WebApplication app)
    {
        // A missing signing certificate does not stop startup; the host still runs, but signed
        // commands then fail signature validation.
        if (!app.Services.GetRequiredService<IRequestSignatureVerifier>().IsConfigured)
        {
            app.Logger.LogCritical(
                "Bu derlemede imza sertifikası yok: üretim sertifikası gömülmeden yayımlanamaz. Bütün emirler reddedilecek."
            );
        }

        // Both middlewares are registered before the endpoint maps, so every endpoint, including
        // the health routes, passes through AjanKapisi first and then the CORS check.
        app.UseMiddleware<AjanKapisi>();
        app.UseMiddleware<DynamicCorsMiddleware>();
        app.UseWebSockets();
        app.Map("/ws/print", PrintWebSocketHandler.HandleAsync);
        app.MapGet("/api/Health/Check", () => AgentResponse<AjanDurumDTO>.Success(new AjanDurumDTO
        {
            Protokol = AjanProtokolu.Surum,
            UrunSurumu = AjanSurumu.Deger,
        }));
        app.MapGet("/saglik", SaglikSayfasi.YazAsync);
    }

    /// <summary>Paket içindeki appsettings.json'daki CORS listesi (PrintBridge:AllowedOrigins).</summary>
    private static string[] PaketOriginleri()
    {
        // Only the packaged appsettings.json is read, with no environment-specific file,
        // environment variables or arguments; optional is false, so a missing file throws at
        // startup.
        IConfiguration paket = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false, reloadOnChange: false)
            .Build();
        // A missing section yields an empty array, not null.
        return paket.GetSection("PrintBridge:AllowedOrigins").Get<string[]>() ?? Array.Empty<string>();
    }

    private static void RegisterPrinting(IServiceCollection services)
    {
        // Exactly one query/transport pair is registered per OS. Any other OS throws inside
        // Hazirla, before the host is built or any port is bound.
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<IPrinterQuery, WindowsPrinterQuery>();
            services.AddSingleton<ITransportFactory, WindowsTransportFactory>();
            return;
        }

        if (OperatingSystem.IsMacOS() || OperatingSystem.IsLinux())
        {
            services.AddSingleton<IPrinterQuery, CupsPrinterQuery>();
            services.AddSingleton<ITransportFactory, CupsTransportFactory>();
            return;
        }

        throw new PlatformNotSupportedException(
            "PrintBridge yalnızca Windows, macOS ve Linux'ta çalışır."
        );
    }
}
