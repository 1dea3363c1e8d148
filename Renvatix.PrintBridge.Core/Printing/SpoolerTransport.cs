/*
 * Sends raw bytes to a named Windows printer queue as one job under a fixed job name, completing
 * synchronously.
 */
using System.Runtime.Versioning;

namespace Renvatix.PrintBridge.Core.Printing;

[SupportedOSPlatform("windows")]
public sealed class SpoolerTransport : IPrinterTransport
{
    private readonly string _yaziciAdi;
    private readonly string _isAdi;

    public SpoolerTransport(string yaziciAdi, string isAdi = "PrintBridge")
    {
        _yaziciAdi = yaziciAdi;
        _isAdi = isAdi;
    }

    public Task SendAsync(byte[] rawData, CancellationToken ct = default)
    {
        // Cancellation is checked once, before the send starts.
        ct.ThrowIfCancellationRequested();
        RawPrinterHelper.SendBytes(_yaziciAdi, _isAdi, rawData);
        return Task.CompletedTask;
    }
}
