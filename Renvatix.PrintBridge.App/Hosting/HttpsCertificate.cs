using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Renvatix.PrintBridge.Core.Configuration;

namespace Renvatix.PrintBridge.App.Hosting;

/// <summary>
/// Yerel HTTPS/WSS sertifikasının çözümü: açık PFX → Windows kullanıcı deposu.
/// PFX parolası yapılandırmada değil, adı verilen ortam değişkenindedir.
/// </summary>
public static class HttpsCertificate
{
    /// <summary>Depoda aranan ASP.NET Core geliştirme sertifikası uzantısının OID'i.</summary>
    private const string AspNetDevCertOid = "1.3.6.1.4.1.311.84.1.1";

    /// <summary>Sertifika bulunamadıysa <c>null</c> döner.</summary>
    /// <remarks>Depoda birden fazla geçerli sertifika varsa süresi en geç dolan seçilir.</remarks>
    public static X509Certificate2? Resolve(
        HttpsOptions https, ILogger logger)
    {
        // A PFX path that is set but missing only logs a warning and falls back to the store
        // lookup.
        if (!string.IsNullOrWhiteSpace(https.PfxPath))
        {
            if (File.Exists(https.PfxPath))
            {
                // If the variable is unset, the password is null and loading is tried with no
                // password.
                var parola = Environment.GetEnvironmentVariable(https.PfxPasswordEnv);
                return X509CertificateLoader.LoadPkcs12FromFile(
                    https.PfxPath, parola, X509KeyStorageFlags.DefaultKeySet);
            }

            logger.LogWarning("Https:PfxPath bulunamadı: {Path}", https.PfxPath);
        }

        // On non-Windows systems only the PFX path can supply a certificate.
        if (!OperatingSystem.IsWindows())
            return null;

        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // NotBefore/NotAfter are in local time, so the comparison uses DateTime.Now.
            var now = DateTime.Now;
            // Only certificates that carry the dev-cert OID, have a private key and are valid now
            // qualify; among them the one that expires last is chosen.
            return store.Certificates
                .Where(c => c.Extensions.Any(e => e.Oid?.Value == AspNetDevCertOid)
                    && c.HasPrivateKey && c.NotBefore <= now && c.NotAfter > now)
                .OrderByDescending(c => c.NotAfter)
                .FirstOrDefault();
        }
        catch (Exception ex) // CryptographicException vb. — deposu okuyamayan makinede HTTPS yok, başlangıç çökmez
        {
            logger.LogWarning(ex, "Kullanıcı sertifika deposu okunamadı.");
            return null;
        }
    }
}
