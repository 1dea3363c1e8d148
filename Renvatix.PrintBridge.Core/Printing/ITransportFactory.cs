namespace Renvatix.PrintBridge.Core.Printing;

/// <summary>
/// Yazici iletisim turune gore transport ureten fabrika.
/// </summary>
public interface ITransportFactory
{
    /// <summary>OS print spooler yolu icin transport olusturur.</summary>
    IPrinterTransport CreateSpooler(string yaziciAdi);

    /// <summary>Dogrudan TCP yolu icin transport olusturur.</summary>
    IPrinterTransport CreateTcp(string host, int port);
}
