/*
 * Each call builds a new transport. The spooler transport gets the printer name plus the constant
 * "PrintBridge"; the TCP transport gets host, port and the constant 5000.
 */
using System.Runtime.Versioning;

namespace Renvatix.PrintBridge.Core.Printing;

/// <summary>Windows'a özgü: sürücülü yolu SpoolerTransport, ağ yolunu TcpRawTransport sağlar.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsTransportFactory : ITransportFactory
{
    public IPrinterTransport CreateSpooler(string yaziciAdi) => new SpoolerTransport(yaziciAdi, "PrintBridge");

    public IPrinterTransport CreateTcp(string host, int port) => new TcpRawTransport(host, port, 5000);
}
