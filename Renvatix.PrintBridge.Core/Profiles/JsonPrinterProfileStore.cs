/*
 * Keeps printer profiles from a JSON file in memory, keyed by profile code without regard to case.
 * Reload builds a fresh dictionary outside the lock and swaps the reference under it. Get and All
 * therefore see either the old set or the new set, each complete.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Renvatix.PrintBridge.Core.Configuration;

namespace Renvatix.PrintBridge.Core.Profiles;

public sealed class JsonPrinterProfileStore : IPrinterProfileStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _path;
    private readonly ILogger<JsonPrinterProfileStore> _logger;
    private readonly Lock _gate = new();
    private Dictionary<string, PrinterProfile> _map = new(StringComparer.OrdinalIgnoreCase);

    public JsonPrinterProfileStore(IOptions<PrintBridgeOptions> options, ILogger<JsonPrinterProfileStore> logger)
    {
        _path = options.Value.ProfilesFilePath;
        _logger = logger;
        // Loading in the constructor makes the store usable at once.
        Reload();
    }

    public PrinterProfile? Get(string kod)
    {
        lock (_gate)
            return _map.TryGetValue(kod, out var p) ? p : null;
    }

    public IReadOnlyList<PrinterProfile> All()
    {
        // Returns a copied list, so callers can enumerate it while a reload runs.
        lock (_gate)
            return _map.Values.ToList();
    }

    public void Reload()
    {
        var yeni = new Dictionary<string, PrinterProfile>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(_path))
            {
                var json = JsonSerializer.Deserialize<PrinterProfilesFile>(File.ReadAllText(_path), JsonOptions);
                foreach (var profil in json?.Profiller ?? [])
                {
                    // Profiles with a blank code are skipped, and a repeated code keeps the later
                    // entry.
                    if (!string.IsNullOrWhiteSpace(profil.Kod))
                        yeni[profil.Kod] = profil;
                }
            }
            else
            {
                _logger.LogWarning("Profil dosyası bulunamadı: {Path}", _path);
            }
        }
        catch (Exception ex)
        {
            // The map is still replaced after a failed read, and it ends up empty when parsing
            // fails.
            _logger.LogError(ex, "Profil dosyası okunamadı: {Path}", _path);
        }

        lock (_gate)
            _map = yeni;
    }
}
