/*
 * Shapes of the profile JSON file: a root that holds a list of profiles, each naming a code, a
 * command language, a connection type and a target.
 */
using System.Collections.Generic;
using Renvatix.PrintBridge.Core.Contracts;

namespace Renvatix.PrintBridge.Core.Profiles;

public sealed class PrinterProfile
{
    public string Kod { get; set; } = string.Empty;

    public YaziciKomutDili Dil { get; set; }

    public PrinterConnectionType Baglanti { get; set; }

    public string Hedef { get; set; } = string.Empty;

    /// <summary>
    /// Used when the JSON omits the port.
    /// </summary>
    public int Port { get; set; } = 9100;
}

/// <summary>
/// Profil dosyasının kök nesnesi.
/// </summary>
public sealed class PrinterProfilesFile
{
    public List<PrinterProfile> Profiller { get; set; } = [];
}
