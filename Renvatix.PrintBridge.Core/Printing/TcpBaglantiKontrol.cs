using System.Linq;
using System.Net;
using System.Net.Sockets;
using Renvatix.PrintBridge.Core.Contracts;

namespace Renvatix.PrintBridge.Core.Printing;

/// <summary>
/// Ethernet TCP bağlantı kontrolü — 1000 ms varsayılan üst sınır.
/// Host sistem DNS ile çözümlenir (IP literal doğrudan kullanılır), ardından adreslere TCP bağlantısı denenir.
/// </summary>
public static class TcpBaglantiKontrol
{
    public const int ZamanAsimiMs = 1000;

    /// <summary>Host adını IP adreslerine çözen delege (varsayılan: sistem DNS).</summary>
    public delegate Task<IPAddress[]> Cozumleyici(string host, CancellationToken ct);

    /// <summary>Test/zaman asimi için delege (gerçek baglantı veya stub).</summary>
    public delegate Task Baglanici(string host, int port, CancellationToken ct);

    public static Task<IPAddress[]> VarsayilanCozumle(string host, CancellationToken ct)
        => Dns.GetHostAddressesAsync(host, ct);

    public static Task VarsayilanBaglan(string host, int port, CancellationToken ct)
        => BaglanAsync(host, port, ct);

    private static async Task BaglanAsync(string host, int port, CancellationToken ct)
    {
        using var client = new TcpClient();
        // Disposal closes the socket right away; reaching the port is all that is checked.
        await client.ConnectAsync(host, port, ct);
    }

    /// <summary>Loopback ve Any (0.0.0.0 / ::) hedefleri – bunlara asla "Bagli" denmez.</summary>
    private static bool HedefDegil(IPAddress adres)
    {
        var a = adres.IsIPv4MappedToIPv6 ? adres.MapToIPv4() : adres;
        return IPAddress.IsLoopback(a) || a.Equals(IPAddress.Any) || a.Equals(IPAddress.IPv6Any);
    }

    /// <summary>
    /// Bağlantı durumu tri-state.
    /// - Bagli: TCP baglantisi kurulabildi
    /// - BagliDegil: baglanti reddedildi / zaman asimi / host ulasilamaz (SocketError ile) veya sinir asimi
    /// - Bilinmiyor: localhost / DNS hatasi / cagiran iptali / belirsiz (default, guvenli)
    ///
    /// - TÜM cözümlenen adresler denenir (prefer-IPv4); ilk başarılı bağlantı Bagli.
    /// - ct (cagiran) vs sinir (zamanAsimiMs): cagiran iptal → Bilinmiyor; sinir asimi → BagliDegil.
    /// - Loopback veya IPAddress.Any (0.0.0.0 / ::) HEDEF → Bilinmiyor.
    /// - localhost / .localhost asla DNS/Bagli'ye gitmez → Bilinmiyor.
    /// </summary>
    public static async Task<BaglantiDurumu> KontrolEtAsync(
        string host, int port,
        Baglanici? baglan = null,
        int zamanAsimiMs = ZamanAsimiMs,
        CancellationToken ct = default,
        Cozumleyici? cozumle = null)
    {
        // Null delegates fall back to system DNS and a real TcpClient connect.
        baglan ??= VarsayilanBaglan;
        cozumle ??= VarsayilanCozumle;

        // localhost baglanti kontrolune katilmaz
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase))
        {
            return BaglantiDurumu.Bilinmiyor;
        }

        {
            // Linked to ct, so caller cancellation also stops the attempt; the filter below tells
            // the two apart by checking ct.
            using var sinir = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                // One deadline covers DNS and every connect attempt together; with 1000 ms and
                // three addresses they share the same second, not one each.
                sinir.CancelAfter(zamanAsimiMs);

                IPAddress[] adresler;

                // IP literal DNS'e gitmez.
                if (IPAddress.TryParse(host, out var literal))
                {
                    adresler = new[] { literal };
                }
                else
                {
                    try
                    {
                        // Any resolver failure, including the time limit expiring here, returns
                        // Bilinmiyor rather than BagliDegil.
                        adresler = await cozumle(host, sinir.Token);
                    }
                    catch (Exception)
                    {
                        // DNS cozumlenemez → Bilinmiyor (guvenli, kırmızı yerine gri)
                        return BaglantiDurumu.Bilinmiyor;
                    }
                }

                // If any resolved address is loopback or Any, the whole result is Bilinmiyor, even
                // when other addresses would be reachable.
                if (adresler.Length == 0 || adresler.Any(HedefDegil))
                {
                    return BaglantiDurumu.Bilinmiyor; // cozum belirsiz veya hedef degil
                }

                // Cok-adres: prefer-IPv4 sirasi; ilk basarili baglanti Bagli.
                SocketException? ilkSocketHata = null;

                // False sorts before true, so IPv4 addresses are tried first; OrderBy is stable,
                // so resolver order holds within each family.
                foreach (var adres in adresler.OrderBy(a => a.AddressFamily != AddressFamily.InterNetwork))
                {
                    try
                    {
                        // The address is passed as text, so the connector never resolves the host
                        // again.
                        await baglan(adres.ToString(), port, sinir.Token);
                        return BaglantiDurumu.Bagli;
                    }
                    catch (SocketException se)
                    {
                        // Keep trying the rest; only SocketException is caught here, so a
                        // cancellation ends the loop and goes to the outer handlers.
                        ilkSocketHata ??= se;
                    }
                }

                // Reached only when every address threw a SocketException, so ilkSocketHata is
                // set; it holds the first failure (IPv4 first), and its error code picks
                // BagliDegil or Bilinmiyor below.
                throw ilkSocketHata!;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Sinir asimi → Bagli degil
                return BaglantiDurumu.BagliDegil;
            }
            catch (SocketException se) when (
                se.SocketErrorCode == SocketError.TimedOut ||
                se.SocketErrorCode == SocketError.ConnectionRefused ||
                se.SocketErrorCode == SocketError.HostUnreachable)
            {
                // Zaman asimi, "sunucu reddetti" veya "host ulasilamaz" → Bagli degil
                return BaglantiDurumu.BagliDegil;
            }
            catch (Exception)
            {
                // Cagiran iptali, baska SocketError → Bilinmiyor (guvenli, gri, kırmızı DEGIL)
                return BaglantiDurumu.Bilinmiyor;
            }
        }
    }
}
