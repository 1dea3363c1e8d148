/*
 * Reads the user's extra site list and private-network flag from the PrintBridge section of a JSON
 * file, then copies them onto PrintBridgeOptions. Oku builds the instance and Uygula overwrites
 * the target with it. A missing or unreadable file gives an empty instance, whose Uygula clears
 * UserAllowedOrigins but leaves EnablePrivateNetworkAccess as it was.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Renvatix.PrintBridge.Core.Configuration;

namespace Renvatix.PrintBridge.App.Hosting;

/// <summary>
/// <c>user-settings.json</c> — kullanıcı site listesi + yerel ağ izni.
/// </summary>
public sealed class KullaniciAyarlari
{
    private const string Bolum = "PrintBridge";

    private string[] Siteler { get; init; } = [];
    /// <summary>
    /// Null means the file did not set the key, and Uygula then keeps the existing value instead of
    /// treating it as false.
    /// </summary>
    private bool? Pna { get; init; }

    /// <summary>Dosya yoksa ya da okunamazsa boş ayar döner.</summary>
    public static KullaniciAyarlari Oku(string dosya, ILogger log)
    {
        if (!File.Exists(dosya))
            return new KullaniciAyarlari();

        try
        {
            var config = new ConfigurationBuilder()
                .AddJsonFile(dosya, optional: true, reloadOnChange: false)
                .Build();
            // A missing section makes Get return null, which is replaced by an empty array so
            // Siteler is never null.
            var okunan = config.GetSection($"{Bolum}:{nameof(PrintBridgeOptions.UserAllowedOrigins)}")
                             .Get<string[]>() ?? [];

            return new KullaniciAyarlari
            {
                Siteler = okunan,
                Pna = config.GetValue<bool?>($"{Bolum}:{nameof(PrintBridgeOptions.EnablePrivateNetworkAccess)}"),
            };
        }
        catch (Exception ex) when (ex is InvalidDataException or FormatException or InvalidOperationException)
        {
            log.LogWarning("Kullanıcı ayar dosyası okunamadı, yok sayıldı: {Dosya}", dosya);
            return new KullaniciAyarlari();
        }
    }

    /// <summary>Kullanıcı ayarlarını hedefe uygular; yerel ağ izni verilmemişse mevcut değer kalır.</summary>
    public void Uygula(PrintBridgeOptions hedef)
    {
        hedef.UserAllowedOrigins = Siteler;
        hedef.EnablePrivateNetworkAccess = Pna ?? hedef.EnablePrivateNetworkAccess;
    }
}
