/*
 * Starts the agent's web host through the shared helper with a fresh data folder, sends single
 * HTTP requests to its loopback port, and asserts on status codes, headers and bodies. Each test
 * owns its host and disposes it when the test ends. The tests cover the health endpoint's JSON
 * envelope, the HTML status page, the gate that checks Host, path, method and Origin, the CORS and
 * preflight replies, and how the user settings passed to Veri decide which site is allowed and
 * whether private-network access is granted.
 */
using System.Net;
using System.Text.Json;

namespace Renvatix.PrintBridge.Tests;

/// <summary>The web host as Program starts it: health endpoint, status page, gate and CORS.</summary>
public sealed class AjanHostTests
{
    private static async Task<HttpResponseMessage> GonderAsync(int port, HttpMethod yontem, string yol, params (string Ad, string Deger)[] basliklar)
    {
        using var istemci = new HttpClient();
        var istek = new HttpRequestMessage(yontem, $"http://127.0.0.1:{port}{yol}");
        foreach (var (ad, deger) in basliklar)
            if (ad == "Host") istek.Headers.Host = deger;
            else istek.Headers.Add(ad, deger);
        return await istemci.SendAsync(istek);
    }

    [Fact]
    public async Task Saglik_ucu_protokol_ve_surum_dondurur()
    {
        var (app, port) = await Yardimci.AjanAsync(Yardimci.Veri());
        await using var _ = app;

        var yanit = await GonderAsync(port, HttpMethod.Get, "/api/Health/Check");

        Assert.Equal(HttpStatusCode.OK, yanit.StatusCode);
        var kok = JsonDocument.Parse(await yanit.Content.ReadAsStringAsync()).RootElement;
        Assert.True(kok.GetProperty("succeeded").GetBoolean());
        Assert.Equal(200, kok.GetProperty("statusCode").GetInt32());
        Assert.Equal(2, kok.GetProperty("data").GetProperty("protokol").GetInt32());
        Assert.False(string.IsNullOrEmpty(kok.GetProperty("data").GetProperty("urunSurumu").GetString()));
    }

    [Fact]
    public async Task Durum_sayfasi_veri_klasorunu_ve_imza_durumunu_gosterir()
    {
        var veri = Yardimci.Veri(Yardimci.SiteAyari());
        var (app, port) = await Yardimci.AjanAsync(veri);
        await using var _ = app;

        var yanit = await GonderAsync(port, HttpMethod.Get, "/saglik");
        // The page text is HTML-decoded before the checks so that characters the page encodes,
        // such as those in the folder path, compare as plain text.
        var html = WebUtility.HtmlDecode(await yanit.Content.ReadAsStringAsync());

        Assert.Equal("text/html; charset=utf-8", yanit.Content.Headers.ContentType!.ToString());
        Assert.Contains(veri.Directory, html);
        // Nothing in this test installs a signing certificate, so the page is expected to show the
        // missing-certificate message.
        Assert.Contains("İmza sertifikası yok", html);
        Assert.Contains(Yardimci.Site, html);
        Assert.Contains($"<dd>{port}</dd>", html);
    }

    [Fact]
    public async Task Kapi_ve_CORS_kurallari()
    {
        var (app, port) = await Yardimci.AjanAsync(Yardimci.Veri(Yardimci.SiteAyari()));
        await using var _ = app;
        const string Saglik = "/api/Health/Check";

        // Host: the three loopback names on the listened port only.
        Assert.Equal(HttpStatusCode.OK, (await GonderAsync(port, HttpMethod.Get, Saglik, ("Host", $"localhost:{port}"))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await GonderAsync(port, HttpMethod.Get, Saglik, ("Host", $"evil.test:{port}"))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await GonderAsync(port, HttpMethod.Get, Saglik, ("Host", "127.0.0.1"))).StatusCode);
        // Paths other than the three, and the status page opened from a site.
        Assert.Equal(HttpStatusCode.Forbidden, (await GonderAsync(port, HttpMethod.Get, "/baska")).StatusCode);
        // The status page is refused as soon as an Origin header is sent, even the allowed site's.
        Assert.Equal(HttpStatusCode.Forbidden, (await GonderAsync(port, HttpMethod.Get, "/saglik", ("Origin", Yardimci.Site))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await GonderAsync(port, HttpMethod.Post, Saglik)).StatusCode);

        // Origin: a foreign site is refused, an allowed one gets its own origin back.
        Assert.Equal(HttpStatusCode.Forbidden, (await GonderAsync(port, HttpMethod.Get, Saglik, ("Origin", "https://baska.test"))).StatusCode);
        var izinli = await GonderAsync(port, HttpMethod.Get, Saglik, ("Origin", Yardimci.Site));
        Assert.Equal(HttpStatusCode.OK, izinli.StatusCode);
        // The allowed site's exact origin is echoed rather than a wildcard, and Vary: Origin tells
        // caches that the reply depends on that header.
        Assert.Equal(Yardimci.Site, izinli.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal("Origin", izinli.Headers.Vary.Single());

        // Preflight: only for GET; the private-network header only when the browser asks for it.
        var onUcus = await GonderAsync(port, HttpMethod.Options, Saglik, ("Origin", Yardimci.Site),
            ("Access-Control-Request-Method", "GET"), ("Access-Control-Request-Private-Network", "true"));
        Assert.Equal(HttpStatusCode.NoContent, onUcus.StatusCode);
        Assert.Equal("true", onUcus.Headers.GetValues("Access-Control-Allow-Private-Network").Single());
        var agsiz = await GonderAsync(port, HttpMethod.Options, Saglik, ("Origin", Yardimci.Site), ("Access-Control-Request-Method", "GET"));
        Assert.Equal(HttpStatusCode.NoContent, agsiz.StatusCode);
        Assert.False(agsiz.Headers.Contains("Access-Control-Allow-Private-Network"));
        // A preflight that asks for POST gets 403 rather than a reply that simply lacks
        // permission.
        Assert.Equal(HttpStatusCode.Forbidden, (await GonderAsync(port, HttpMethod.Options, Saglik, ("Origin", Yardimci.Site),
            ("Access-Control-Request-Method", "POST"))).StatusCode);
    }

    [Fact]
    public async Task Kullanici_ayarlari_izinli_siteyi_ve_yerel_ag_iznini_belirler()
    {
        // With no site in the settings even the known site is refused; this host is disposed
        // before the second one starts.
        var (bos, bosPort) = await Yardimci.AjanAsync(Yardimci.Veri());
        await using (bos)
            Assert.Equal(HttpStatusCode.Forbidden,
                (await GonderAsync(bosPort, HttpMethod.Get, "/api/Health/Check", ("Origin", Yardimci.Site))).StatusCode);

        // pna: false keeps the site allowed but turns private-network permission off, so the
        // preflight still succeeds with 204 yet carries no permission header although the browser
        // asked for it.
        var (app, port) = await Yardimci.AjanAsync(Yardimci.Veri(Yardimci.SiteAyari(pna: false)));
        await using var _ = app;
        var onUcus = await GonderAsync(port, HttpMethod.Options, "/api/Health/Check", ("Origin", Yardimci.Site),
            ("Access-Control-Request-Method", "GET"), ("Access-Control-Request-Private-Network", "true"));
        Assert.Equal(HttpStatusCode.NoContent, onUcus.StatusCode);
        Assert.False(onUcus.Headers.Contains("Access-Control-Allow-Private-Network"));
    }
}
