/*
 * Builds the program's services with one TCP printer profile named etiket pointing at a TestYazici
 * loopback listener, resolves ICalibrationService, and compares the bytes of each job the listener
 * receives. xUnit creates a new instance for every test, so each test has its own listener and
 * host, and both are released in Dispose. The last test shows that invalid requests return an
 * error status and code and send nothing to the printer.
 */
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Renvatix.PrintBridge.Core.Contracts;
using Renvatix.PrintBridge.Core.Printing;
using Renvatix.PrintBridge.Core.Profiles;

namespace Renvatix.PrintBridge.Tests;

/// <summary>CalibrationService as the program registers it, printing to a loopback printer.</summary>
public sealed class CalibrationTests : IDisposable
{
    /// <summary>
    /// Field initialisers run before the constructor, so the listener's port is already known when
    /// the profile is built.
    /// </summary>
    private readonly TestYazici _yazici = new();
    private readonly WebApplication _app;
    private readonly ICalibrationService _servis;

    public CalibrationTests()
    {
        _app = Yardimci.Kur(Yardimci.Veri(yazicilar: Yardimci.TcpProfili("etiket", _yazici.Port)));
        _servis = _app.Services.GetRequiredService<ICalibrationService>();
    }

    public void Dispose()
    {
        _yazici.Dispose();
        ((IDisposable)_app).Dispose();
    }

    /// <summary>
    /// Defaults: a TSPL ruler label 58 mm wide and 40 mm high, with a 3 mm gap and a 1.5 mm
    /// vertical shift.
    /// </summary>
    private static CalibrationRequestDTO Istek(YaziciKomutDili dil = YaziciKomutDili.Tspl, decimal genislik = 58, TestBaskiTuru tur = TestBaskiTuru.Cetvel)
        => new()
        {
            YaziciAdi = "etiket", Dil = dil, Tur = tur,
            Profil = new PrinterCalibration { GenislikMm = genislik, YukseklikMm = 40, BoslukMm = 3, Koyuluk = 8, Hiz = 4, DikeyKaydirmaMm = 1.5m },
        };

    [Fact]
    public async Task Sensor_boyut_bosluk_ve_gapdetect_gonderir()
    {
        Assert.True((await _servis.SensorAsync(Istek())).Succeeded);

        // Both sides go through ReplaceLineEndings, so only the commands and their order are
        // compared, not the line breaks.
        Assert.Equal("SIZE 58 mm,40 mm\r\nGAP 3 mm,0\r\nGAPDETECT\r\n".ReplaceLineEndings(), Encoding.ASCII.GetString((await _yazici.BekleAsync(1)).Single()).ReplaceLineEndings());
    }

    [Fact]
    public async Task Test_baskisi_cetvel_kontrol_ve_kagit_testi()
    {
        Assert.True((await _servis.TestBaskiAsync(Istek())).Succeeded);
        Assert.True((await _servis.TestBaskiAsync(Istek(tur: TestBaskiTuru.Kontrol))).Succeeded);
        Assert.True((await _servis.TestBaskiAsync(Istek(YaziciKomutDili.EscPos))).Succeeded);

        var isler = await _yazici.BekleAsync(3);
        var cetvel = Encoding.UTF8.GetString(isler[0]);
        var kontrol = Encoding.UTF8.GetString(isler[1]);
        // The numbers fit 8 dots per mm. 58 mm is 464 dots, and less 16 on each side that leaves
        // the 432-dot bars. The 1.5 mm shift becomes SHIFT 12 on the check label, while the ruler
        // prints with SHIFT 0.
        Assert.Contains("SHIFT 0\r\n", cetvel);
        Assert.Contains("BAR 16,44,432,8\r\n", cetvel);
        Assert.Contains("BAR 16,124,432,8\r\n", cetvel);
        Assert.Contains("Kalibrasyon etiketi", cetvel);
        Assert.Contains("SHIFT 12\r\n", kontrol);
        Assert.Contains("Kontrol etiketi", kontrol);
        var fis = isler[2];
        // The receipt starts with ESC @ to reset the printer and ESC t to pick character table 13;
        // the Turkish sample text then appears encoded in code page 857.
        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x74, 13 }, fis[..5]);
        Assert.True(fis.AsSpan().IndexOf(CodePagesEncodingProvider.Instance.GetEncoding(857)!.GetBytes("58 mm · ŞĞİıÜÖÇ")) > 0);

        // A label too short for any ruler line still gets its footer.
        var kisa = CalibrationCommandBuilder.CetvelEtiketi(new PrinterCalibration { GenislikMm = 58, YukseklikMm = 9 }, "etiket");
        Assert.Equal("etiket · Kalibrasyon etiketi", Assert.Single(kisa.Elements).Text);
    }

    [Fact]
    public async Task Yazi_tipi_yukleme_iki_DOWNLOAD_isi_gonderir()
    {
        var sonuc = await _servis.YaziTipiYukleAsync(new YaziTipiYukleDTO { YaziciAdi = "etiket" });

        Assert.True(sonuc.Succeeded);
        var isler = await _yazici.BekleAsync(2);
        Assert.Equal(2, isler.Length);
        foreach (var (is1, yazi) in isler.Zip([GomuluYaziTipi.Normal, GomuluYaziTipi.Kalin]))
        {
            var baslik = $"DOWNLOAD F,\"{yazi.YaziciDosyasi}\",{yazi.Baytlar.Length},";
            Assert.StartsWith(baslik, Encoding.ASCII.GetString(is1, 0, baslik.Length));
            // Each job is the header, then the font bytes, then two further bytes.
            Assert.Equal(baslik.Length + yazi.Baytlar.Length + 2, is1.Length);
            // The font data right after the header begins with 0x00010000, the TrueType version
            // tag.
            Assert.Equal(0x00010000, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(is1.AsSpan(baslik.Length)));
        }
    }

    /// <summary>
    /// Each invalid request must answer 400 with its code: 10009 for an unknown command language, a
    /// missing profile or a width of 10 mm, and 12000 for a missing or unknown printer name.
    /// </summary>
    [Fact]
    public async Task Gecersiz_istekler_yaziciya_gitmez()
    {
        (await _servis.SensorAsync(Istek((YaziciKomutDili)7))).Hata(400, 10009);
        var profilsiz = Istek();
        profilsiz.Profil = null;
        (await _servis.TestBaskiAsync(profilsiz)).Hata(400, 10009);
        (await _servis.SensorAsync(Istek(genislik: 10))).Hata(400, 10009);
        var adsiz = Istek();
        adsiz.YaziciAdi = null;
        (await _servis.SensorAsync(adsiz)).Hata(400, 12000);
        (await _servis.YaziTipiYukleAsync(new YaziTipiYukleDTO { YaziciAdi = "yok" })).Hata(400, 12000);

        // ESC/POS checks the width only, so a receipt profile without a height still prints.
        var fis = Istek(YaziciKomutDili.EscPos);
        fis.Profil!.YukseklikMm = 0;
        Assert.True((await _servis.TestBaskiAsync(fis)).Succeeded);
        // Two jobs are awaited but only one arrives, so none of the rejected requests reached the
        // printer.
        Assert.Single(await _yazici.BekleAsync(2, 2));
    }
}
