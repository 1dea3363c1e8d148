/*
 * Hands out random single-use tokens tied to a connection id and redeems each at most once. Al
 * first purges expired entries, then enforces a global cap and a per-connection cap, then stores a
 * new 32-byte random token that expires 60 seconds later. Tuket removes a matching token and
 * reports whether it was still unexpired, and BaglantiKapandi drops every token of a connection.
 * These three share one dictionary under a single lock, while BicimGecerli is a lock-free shape
 * check.
 */
using System.Buffers.Text;
using System.Security.Cryptography;

namespace Renvatix.PrintBridge.Core.Security;

/// <summary>Bağlantı başına tek kullanımlık kodlar verir.</summary>
public sealed class AjanNonceDeposu(TimeProvider saat)
{
    public const int GecerlilikSn = 60;
    public const int BaglantiBasinaEnCok = 16;
    public const int ToplamEnCok = 256;
    private const int NonceBayt = 32;
    /// <summary>
    /// 32 bytes are 256 bits, and at 6 bits per unpadded base64url character that rounds up to 43
    /// characters.
    /// </summary>
    private const int NonceUzunluk = 43; // base64url; 32 baytta her zaman 43 karakter

    private readonly Lock _kilit = new();
    private readonly Dictionary<string, (Guid Baglanti, DateTimeOffset Son)> _bekleyen = new(StringComparer.Ordinal);

    public string? Al(Guid baglanti)
    {
        using (_kilit.EnterScope())
        {
            DateTimeOffset simdi = saat.GetUtcNow();
            // Expired entries are removed first so they don't count against the caps. The keys are
            // copied with ToList because removing entries during enumeration would throw.
            foreach (string k in _bekleyen.Where(k => k.Value.Son <= simdi).Select(k => k.Key).ToList()) _bekleyen.Remove(k);
            // Returns null once 256 tokens are pending overall, or once this connection already
            // holds 16.
            if (_bekleyen.Count >= ToplamEnCok || _bekleyen.Values.Count(v => v.Baglanti == baglanti) >= BaglantiBasinaEnCok) return null;
            string nonce = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(NonceBayt));
            _bekleyen[nonce] = (baglanti, simdi.AddSeconds(GecerlilikSn));
            return nonce;
        }
    }

    public bool Tuket(Guid baglanti, string nonce)
    {
        using var _ = _kilit.EnterScope();
        // A token presented with the wrong connection id is left in place and still usable by its
        // owner.
        if (!_bekleyen.TryGetValue(nonce, out var v) || v.Baglanti != baglanti) return false;
        _bekleyen.Remove(nonce);
        // The token is removed even when expired, so it can never be retried, and the call is true
        // only if its expiry is still ahead.
        return v.Son > saat.GetUtcNow();
    }

    public void BaglantiKapandi(Guid baglanti)
    {
        using var _ = _kilit.EnterScope();
        foreach (string k in _bekleyen.Where(k => k.Value.Baglanti == baglanti).Select(k => k.Key).ToList()) _bekleyen.Remove(k);
    }

    public static bool BicimGecerli(string? nonce) =>
        nonce is not null && nonce.Length == NonceUzunluk && nonce.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}
