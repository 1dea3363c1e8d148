// Stand-in for the allowed web page and its signing server: asks the agent for a nonce, signs the
// command with the development key and prints every reply.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Renvatix.PrintBridge.Core.Security;

namespace Renvatix.PrintBridge.Stubs;

public static class SigningClient
{
    public static async Task<int> RunAsync(string[] args)
    {
        var secenek = Secenekler(args, out var konum);
        if (konum.Count == 0)
            return Hata("Komut adı gerekli.");
        var komut = konum[0];
        var payloadJson = konum.Count > 1 ? await File.ReadAllTextAsync(konum[1]) : "{}";
        var port = secenek.GetValueOrDefault("port", "8189");
        var origin = secenek.GetValueOrDefault("origin", "http://localhost:5173");
        var anahtarDosyasi = secenek.GetValueOrDefault("key",
            Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "dev-keys", "dev-signing-key.pem"));

        using var ws = new ClientWebSocket();
        ws.Options.SetRequestHeader("Origin", origin);
        try
        {
            await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/ws/print"), CancellationToken.None);
        }
        catch (WebSocketException ex)
        {
            // The agent refuses the upgrade (403) for an Origin that is not on its list.
            return Hata("Bağlanamadı: " + ex.Message);
        }

        var nonceYaniti = await IsteAsync(ws, new Dictionary<string, object> { ["id"] = "1", ["command"] = "nonceAl" });
        Console.WriteLine(nonceYaniti);
        if (komut == "nonceAl")
        {
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            return 0;
        }

        var nonce = JsonDocument.Parse(nonceYaniti).RootElement
            .GetProperty("result").GetProperty("data").GetProperty("nonce").GetString()!;
        using var rsa = RSA.Create();
        rsa.ImportFromPem(await File.ReadAllTextAsync(anahtarDosyasi));
        var imza = rsa.SignData(
            Encoding.UTF8.GetBytes(RequestSignatureVerifier.BuildCanonical(nonce, komut, payloadJson)),
            HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
        if (secenek.ContainsKey("bad-signature"))
            imza[0] ^= 0xFF;

        var emir = new Dictionary<string, object>
        {
            ["id"] = "2",
            ["v"] = int.Parse(secenek.GetValueOrDefault("v", "2")),
            ["command"] = komut,
            ["payloadJson"] = payloadJson,
            ["nonce"] = nonce,
            ["signature"] = Convert.ToBase64String(imza),
        };
        Console.WriteLine(await IsteAsync(ws, emir));
        if (secenek.ContainsKey("reuse-nonce"))
        {
            emir["id"] = "3";
            Console.WriteLine(await IsteAsync(ws, emir));
        }
        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        return 0;
    }

    private static async Task<string> IsteAsync(ClientWebSocket ws, Dictionary<string, object> mesaj)
    {
        await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(mesaj), WebSocketMessageType.Text, true, CancellationToken.None);
        var tampon = new byte[64 * 1024];
        using var gelen = new MemoryStream();
        WebSocketReceiveResult sonuc;
        do
        {
            sonuc = await ws.ReceiveAsync(tampon, CancellationToken.None);
            gelen.Write(tampon, 0, sonuc.Count);
        } while (!sonuc.EndOfMessage);
        return Encoding.UTF8.GetString(gelen.ToArray());
    }

    /// <summary>"--name value" pairs, or "--flag" alone; everything else is positional.</summary>
    internal static Dictionary<string, string> Secenekler(string[] args, out List<string> konum)
    {
        var secenek = new Dictionary<string, string>();
        konum = [];
        for (var i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--"))
                konum.Add(args[i]);
            else if (i + 1 < args.Length && !args[i + 1].StartsWith("--"))
                secenek[args[i][2..]] = args[++i];
            else
                secenek[args[i][2..]] = "true";
        }
        return secenek;
    }

    private static int Hata(string mesaj)
    {
        Console.Error.WriteLine(mesaj);
        return 1;
    }
}
