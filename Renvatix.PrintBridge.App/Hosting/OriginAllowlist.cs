using Microsoft.Extensions.Options;
using Renvatix.PrintBridge.Core.Configuration;

namespace Renvatix.PrintBridge.App.Hosting;

/// <summary>
/// Yapılandırılmış izinli originler + kullanıcı ayarlarındaki siteler.
/// Liste normalleştirilmiş (boşluk ve sondaki '/' atılmış) ve birleştirilmiştir.
/// </summary>
public sealed class OriginAllowlist
{
    private readonly HashSet<string> _izinli;

    public OriginAllowlist(IOptions<PrintBridgeOptions> options)
    {
        _izinli = options.Value.AllowedOrigins
            .Concat(options.Value.UserAllowedOrigins)
            .Select(o => (o ?? string.Empty).Trim().TrimEnd('/'))
            .Where(o => o.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        EnablePrivateNetworkAccess = options.Value.EnablePrivateNetworkAccess;
    }

    /// <summary>Ön uçuşta <c>Access-Control-Allow-Private-Network: true</c> yanıtı verilip verilmeyeceği.</summary>
    public bool EnablePrivateNetworkAccess { get; }
    public IReadOnlyCollection<string> Tumu => _izinli;

    /// <summary>Boş ya da <c>null</c> Origin asla izinli değildir.</summary>
    public bool IsAllowed(string origin)
        => !string.IsNullOrWhiteSpace(origin)
            && !string.Equals(origin, "null", StringComparison.OrdinalIgnoreCase)
            && _izinli.Contains(origin);
}
