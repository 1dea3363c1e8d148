using System.Net.WebSockets;
using System.Text.Json;
using Renvatix.PrintBridge.Core.Security;

namespace Renvatix.PrintBridge.Tests;

/// <summary>/ws/print: nonce, signature and the command, as a web page and its server use it.</summary>
public sealed class WebSocketTests
{
    [Fact]
    public async Task Nonce_imza_ve_listPrinters_tam_tur()
    {
        var (anahtar, kaydet) = Yardimci.ImzaAnahtari();
        var (app, port) = await Yardimci.AjanAsync(Yardimci.Veri(Yardimci.SiteAyari(), Yardimci.TcpProfili("raf-etiket", 9)), kaydet);
        await using var _ = app;
        using var ws = await WsIstemci.BaglanAsync(port);

        var nonce = await ws.IsteAsync(new() { ["command"] = "nonceAl" });
        Assert.Equal(60, nonce.GetProperty("data").GetProperty("gecerlilikSn").GetInt32());
        Assert.Equal(43, nonce.GetProperty("data").GetProperty("nonce").GetString()!.Length);

        var sonuc = await ws.ImzaliAsync(anahtar, "listPrinters", "{}");

        Assert.True(sonuc.GetProperty("succeeded").GetBoolean());
        Assert.Contains(sonuc.GetProperty("data").EnumerateArray(), y => y.GetProperty("ad").GetString() == "raf-etiket");
    }

    [Fact]
    public async Task Reddedilen_emirler()
    {
        var (anahtar, kaydet) = Yardimci.ImzaAnahtari();
        var (app, port) = await Yardimci.AjanAsync(Yardimci.Veri(Yardimci.SiteAyari()), kaydet);
        await using var _ = app;
        using var ws = await WsIstemci.BaglanAsync(port);

        var nonce = await ws.NonceAsync();
        Assert.True((await ws.ImzaliAsync(anahtar, "listPrinters", "{}", nonce: nonce)).GetProperty("succeeded").GetBoolean());
        (await ws.ImzaliAsync(anahtar, "listPrinters", "{}", nonce: nonce)).Hata(409, 12007);
        (await ws.ImzaliAsync(anahtar, "listPrinters", "{}", nonce: "kisa")).Hata(409, 12007);
        using (var baska = RSA())
            (await ws.ImzaliAsync(baska, "listPrinters", "{}")).Hata(401, 12005);
        (await ws.ImzaliAsync(anahtar, "yokKomut", "{}")).Hata(400, 10020);
        (await ws.ImzaliAsync(anahtar, "listPrinters", "{}", v: 1)).Hata(400, 10009);
        var buyuk = JsonSerializer.Serialize(new { yaziciAdi = "x", dolgu = new string('a', 900 * 1024) });
        (await ws.ImzaliAsync(anahtar, "fontYukle", buyuk)).Hata(400, 10009);

        // A foreign site cannot open the socket at all.
        var hata = await Assert.ThrowsAsync<WebSocketException>(() => WsIstemci.BaglanAsync(port, "https://baska.test"));
        Assert.Contains("403", hata.Message);

        // A build with no embedded certificate refuses every signed command.
        var (duz, duzPort) = await Yardimci.AjanAsync(Yardimci.Veri(Yardimci.SiteAyari()));
        await using (duz)
        {
            using var ws2 = await WsIstemci.BaglanAsync(duzPort);
            (await ws2.ImzaliAsync(anahtar, "listPrinters", "{}")).Hata(503, 12006);
        }
    }

    private static System.Security.Cryptography.RSA RSA() => System.Security.Cryptography.RSA.Create(2048);

    private sealed class ElleSaat : TimeProvider
    {
        public DateTimeOffset Simdi { get; set; } = DateTimeOffset.UnixEpoch;
        public override DateTimeOffset GetUtcNow() => Simdi;
    }

    [Fact]
    public void Nonce_deposu_sinirlari_ve_suresi()
    {
        var saat = new ElleSaat();
        var depo = new AjanNonceDeposu(saat);
        var baglanti = Guid.NewGuid();

        var ilk = depo.Al(baglanti)!;
        Assert.True(AjanNonceDeposu.BicimGecerli(ilk));
        for (var i = 1; i < AjanNonceDeposu.BaglantiBasinaEnCok; i++) Assert.NotNull(depo.Al(baglanti));
        Assert.Null(depo.Al(baglanti));

        // Another connection can neither spend this one's nonce nor push the total past 256.
        Assert.False(depo.Tuket(Guid.NewGuid(), ilk));
        Assert.True(depo.Tuket(baglanti, ilk));
        Assert.False(depo.Tuket(baglanti, ilk));
        var digerleri = Enumerable.Range(0, 15).Select(_ => Guid.NewGuid()).ToList();
        foreach (var d in digerleri)
            for (var i = 0; i < AjanNonceDeposu.BaglantiBasinaEnCok; i++) Assert.NotNull(depo.Al(d));
        Assert.NotNull(depo.Al(baglanti));
        Assert.Null(depo.Al(Guid.NewGuid()));

        // Closing a connection frees its slots.
        depo.BaglantiKapandi(digerleri[0]);
        Assert.NotNull(depo.Al(Guid.NewGuid()));

        // At exactly 60 seconds a nonce has expired, and expired ones no longer count.
        var yeni = Guid.NewGuid();
        saat.Simdi += TimeSpan.FromSeconds(10);
        depo.BaglantiKapandi(digerleri[1]);
        var gec = depo.Al(yeni)!;
        saat.Simdi += TimeSpan.FromSeconds(AjanNonceDeposu.GecerlilikSn);
        Assert.False(depo.Tuket(yeni, gec));
        Assert.All(Enumerable.Range(0, 20), _ => Assert.NotNull(depo.Al(Guid.NewGuid())));
    }
}
