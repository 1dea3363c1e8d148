namespace Renvatix.PrintBridge.Core.Printing;

/// <summary>macOS/Linux: sürücülü yolu CUPS kuyruğu (<c>lp</c>), ağ yolunu TcpRawTransport sağlar.</summary>
public sealed class CupsTransportFactory : ITransportFactory
{
    public IPrinterTransport CreateSpooler(string yaziciAdi) => new CupsTransport(yaziciAdi, "PrintBridge");

    /// <summary>
    /// The same 5000 ms limit as the Windows factory.
    /// </summary>
    public IPrinterTransport CreateTcp(string host, int port) => new TcpRawTransport(host, port, 5000);
}

/// <summary>
/// Ham baytları bir CUPS kuyruğuna süzgeçsiz (<c>-o raw</c>) verir; baytlara dokunulmaz.
/// </summary>
public sealed class CupsTransport : IPrinterTransport
{
    private readonly string _yaziciAdi;
    private readonly string _isAdi;

    public CupsTransport(string yaziciAdi, string isAdi = "PrintBridge")
    {
        _yaziciAdi = yaziciAdi;
        _isAdi = isAdi;
    }

    /// <summary>A non-zero exit of lp throws with lp's own message.</summary>
    public async Task SendAsync(byte[] rawData, CancellationToken ct = default)
    {
        var (kod, _, hata) = await CupsPrinterQuery.CalistirAsync(
            "lp", ["-d", _yaziciAdi, "-t", _isAdi, "-o", "raw"], rawData, ct);
        if (kod != 0)
            throw new InvalidOperationException($"lp başarısız ({kod}): {hata.Trim()}");
    }
}
