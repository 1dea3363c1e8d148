namespace Renvatix.PrintBridge.Core.Profiles;

/// <summary>
/// Yuklu yazici profil deposu.
/// </summary>
public interface IPrinterProfileStore
{
    /// <summary>Profil koduna gore profili dondurur.</summary>
    PrinterProfile Get(string kod);

    /// <summary>Tum profiller.</summary>
    IReadOnlyList<PrinterProfile> All();

    /// <summary>Profilleri tekrar yukler.</summary>
    void Reload();
}

/// <summary>Yazici iletisim turu.</summary>
public enum PrinterConnectionType
{
    /// <summary>OS print spooler raw yolu.</summary>
    Spooler,

    /// <summary>Dogrudan TCP ag yoluna ham veri.</summary>
    Tcp
}
