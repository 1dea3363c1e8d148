/*
 * Sends a raw byte payload to a network printer, opening a fresh TCP connection for each call and
 * disposing it afterwards.
 */
using System.Net.Sockets;

namespace Renvatix.PrintBridge.Core.Printing;

/// <summary>
/// TCP (varsayılan 9100) üzerinden raw port transport (Ethernet).
/// Bağlantı ve yazma, timeoutMs (varsayılan 5000 ms) sınırı ile iptal edilir.
/// </summary>
public sealed class TcpRawTransport : IPrinterTransport
{
    private string host;

    private int port;

    private int timeoutMs;

    public TcpRawTransport(string host, int port = 9100, int timeoutMs = 5000)
    {
        this.host = host;
        this.port = port;
        this.timeoutMs = timeoutMs;
    }

    public async Task SendAsync(byte[] rawData, CancellationToken ct = default)
    {
        using var client = new TcpClient();

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One timer covers connect, write and flush together, so with 5000 ms a 4000 ms connect
        // leaves 1000 ms for writing; expiry or caller cancellation throws
        // OperationCanceledException.
        cts.CancelAfter(timeoutMs);

        await client.ConnectAsync(host, port, cts.Token);

        var stream = client.GetStream();
        await using (stream)
        {
            await stream.WriteAsync(rawData, cts.Token);
            await stream.FlushAsync(cts.Token);
        }
    }
}
