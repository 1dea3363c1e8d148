/*
 * Registers the PrintBridge core services in a DI container and binds PrintBridgeOptions from the
 * "PrintBridge" configuration section. Every service is added as a singleton, so all callers share
 * one profile store, renderer, signature verifier, nonce store, print service and calibration
 * service for the container's lifetime.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Renvatix.PrintBridge.Core.Security;
using Renvatix.PrintBridge.Core.Configuration;
using Renvatix.PrintBridge.Core.Printing;
using Renvatix.PrintBridge.Core.Profiles;

namespace Renvatix.PrintBridge.Core.DependencyInjection;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// PrintBridge servis kökünü kaydeder. Endpoint barındırma katmanları
    /// (grpc/http) bu uzantıyı çağırır.
    /// </summary>
    public static IServiceCollection AddPrintBridgeCore(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        services.Configure<PrintBridgeOptions>(configuration.GetSection(PrintBridgeOptions.SectionName));

        // Services that take a TimeProvider receive the system clock.
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<IPrinterProfileStore, JsonPrinterProfileStore>();
        services.AddSingleton<IDocumentRenderer, TemplateDocumentRenderer>();

        // İmza doğrulayıcı gömülü sertifikalarla tek noktada kurulur.
        services.AddSingleton<IRequestSignatureVerifier>(_ =>
            new RequestSignatureVerifier(GomuluSertifikalar.Yukle()));
        // Registered under its concrete type, so consumers must request AjanNonceDeposu itself.
        services.AddSingleton<AjanNonceDeposu>();
        services.AddSingleton<IPrintService, PrintService>();
        services.AddSingleton<ICalibrationService, CalibrationService>();

        return services;
    }
}
