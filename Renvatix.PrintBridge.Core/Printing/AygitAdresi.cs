using System;
using System.Linq;

namespace Renvatix.PrintBridge.Core.Printing;

/// <summary>
/// Yazdırma hedefi.
///
/// Ağ yazıcıları tam URI ile, USB yazıcılar <c>usb://URETICI/MODEL[?serial=NO]</c>
/// biçiminde adreslenir.
/// </summary>
public static class AygitAdresi
{
    public readonly record struct AgHedefi(string Host, int Port);

    public readonly record struct UsbHedefi(string Uretici, string Model, string? Seri);

    /// <param name="adres">Tam URI:
    /// <c>lpd://H[:515]</c> · <c>ipp://H[:631]</c> · <c>ipps://H[:631]</c> · <c>socket://H[:9100]</c>.
    /// Port verilmezse şemanın varsayılanı kullanılır.</param>
    public static AgHedefi? AgHedefiCoz(string adres)
    {
        // Relative strings are refused, and so are URIs that carry user info.
        if (!Uri.TryCreate(adres, UriKind.Absolute, out var uri) || uri.UserInfo.Length > 0) return null;

        var varsayilanPort = uri.Scheme.ToLowerInvariant() switch
        {
            "socket" => 9100,
            "ipp" or "ipps" => 631,
            "lpd" => 515,
            _ => 0,
        };
        if (varsayilanPort == 0) return null;

        var host = uri.Host;
        if (host.Length == 0 || host.Contains('%') || host.Any(char.IsWhiteSpace)) return null;

        // Port yoksa şemanın varsayılanı.
        var port = uri.IsDefaultPort || uri.Port < 0 ? varsayilanPort : uri.Port;
        if (port is < 1 or > 65535) return null;

        // Brackets around an IPv6 literal are stripped, so the target holds the bare address.
        return new AgHedefi(host.Trim('[', ']'), port);
    }

    /// <summary>Tam biçim: <c>usb://URETICI/MODEL[?serial=NO]</c>.
    /// Parçalar yüzde-kodlu olabilir; çözülerek alınır.</summary>
    public static UsbHedefi? UsbHedefiCoz(string adres)
    {
        if (!adres.StartsWith("usb://", StringComparison.OrdinalIgnoreCase)) return null;

        var govde = adres["usb://".Length..];
        var sorgu = string.Empty;
        // The query is cut off before the path is split, so an unencoded '?' ends the model name.
        var soru = govde.IndexOf('?');
        if (soru >= 0)
        {
            sorgu = govde[(soru + 1)..];
            govde = govde[..soru];
        }

        var esik = govde.IndexOf('/');
        // A missing slash, or an empty vendor (slash at index 0), rejects the address.
        if (esik <= 0) return null;

        var uretici = Uri.UnescapeDataString(govde[..esik]).Trim();
        var model = Uri.UnescapeDataString(govde[(esik + 1)..]).Trim('/', ' ');
        if (uretici.Length == 0 || model.Length == 0) return null;

        string? seri = null;
        foreach (var parca in sorgu.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = parca.IndexOf('=');
            // If serial appears more than once, the last one wins.
            if (eq > 0 && string.Equals(parca[..eq], "serial", StringComparison.OrdinalIgnoreCase))
                seri = Uri.UnescapeDataString(parca[(eq + 1)..]).Trim();
        }

        return new UsbHedefi(uretici, model, string.IsNullOrEmpty(seri) ? null : seri);
    }
}
