// Stand-in for a printer: listens on a loopback TCP port (raw 9100 style) and appends the bytes of
// each connection, one print job, to a file.
using System.Net;
using System.Net.Sockets;

namespace Renvatix.PrintBridge.Stubs;

public static class PrinterStandIn
{
    public static async Task<int> RunAsync(string[] args)
    {
        var secenek = SigningClient.Secenekler(args, out _);
        var port = int.Parse(secenek.GetValueOrDefault("port", "9100"));
        var dosya = secenek.GetValueOrDefault("out", "printer.bin");
        var dinleyici = new TcpListener(IPAddress.Loopback, port);
        dinleyici.Start();
        Console.WriteLine($"Yazıcı taklidi 127.0.0.1:{port} → {Path.GetFullPath(dosya)}");
        for (var is1 = 1; ; is1++)
        {
            using var istemci = await dinleyici.AcceptTcpClientAsync();
            using var bellek = new MemoryStream();
            await istemci.GetStream().CopyToAsync(bellek);
            await using (var cikti = new FileStream(dosya, FileMode.Append))
                bellek.WriteTo(cikti);
            Console.WriteLine($"iş {is1}: {bellek.Length} bayt");
        }
    }
}
