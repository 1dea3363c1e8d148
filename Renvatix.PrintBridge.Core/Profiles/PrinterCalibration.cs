/*
 * Holds a label printer's measured settings and writes them onto a print template, overriding the
 * template's size, gap, darkness, speed, vertical offset and font flag. SablonaUygula acts only
 * when Uygulanir accepts the template and language. AralikHatasi checks the values before they
 * reach any command.
 */
using Renvatix.PrintBridge.Core.Contracts;
using Renvatix.PrintBridge.Core.Templates;

namespace Renvatix.PrintBridge.Core.Profiles;

/// <summary>
/// Etiket yazıcısı kalibrasyonu — şablonun değerlerinin ÜSTÜNE yazar.
/// Etki yalnız TSPL <b>etiketinde</b> görülür.
/// </summary>
public sealed class PrinterCalibration
{
    public decimal GenislikMm { get; set; }
    public decimal YukseklikMm { get; set; }
    public decimal BoslukMm { get; set; }
    public int Koyuluk { get; set; }
    public int Hiz { get; set; }
    public decimal DikeyKaydirmaMm { get; set; }
    public bool YaziTipiYuklu { get; set; }

    public void SablonaUygula(PrintTemplate sablon, YaziciKomutDili dil)
    {
        if (!Uygulanir(sablon, dil)) return;

        // Yatay şablonda genişlik ile yükseklik yer değiştirir.
        var yatay = sablon.Yon == PrintOrientation.Yatay;
        // With a 100×50 mm calibration, a landscape template becomes 50 mm wide and 100 mm tall.
        sablon.GenislikMm = yatay ? YukseklikMm : GenislikMm;
        sablon.YukseklikMm = yatay ? GenislikMm : YukseklikMm;
        sablon.BoslukMm = BoslukMm;
        sablon.Koyuluk = Koyuluk;
        sablon.Hiz = Hiz;
        sablon.DikeyKaydirmaMm = DikeyKaydirmaMm;
        sablon.YaziTipiYuklu = YaziTipiYuklu;
    }

    /// <summary>
    /// Only label templates sent in TSPL qualify.
    /// </summary>
    public static bool Uygulanir(PrintTemplate sablon, YaziciKomutDili dil)
        => sablon.Tip == PrintTemplateTip.Etiket && dil == YaziciKomutDili.Tspl;

    /// <summary>Makul aralığın dışındaki (paneldeki numara alanından gelebilecek) değer komutu bozardı.</summary>
    public string? AralikHatasi(YaziciKomutDili dil)
    {
        // The checks run in order, and the first one that fails supplies the returned message.
        // Null means every check passed.
        if (GenislikMm is < 20 or > 120) return "Genişlik 20–120 mm olmalı.";
        // ESC/POS'ta yalnız genişlik denetlenir.
        if (dil == YaziciKomutDili.EscPos) return null;
        if (YukseklikMm is < 10 or > 300) return "Yükseklik 10–300 mm olmalı.";
        if (BoslukMm is < 0 or > 20) return "Boşluk 0–20 mm olmalı.";
        if (Koyuluk is < 0 or > 15) return "Koyuluk 0–15 olmalı.";
        // For example, a Hiz of 7 fails here.
        if (Hiz is < 2 or > 6) return "Hız 2–6 olmalı.";
        if (DikeyKaydirmaMm is < -20m or > 20m) return "Dikey düzeltme ±20 mm içinde olmalı. Ölçümü kontrol edin.";
        return null;
    }
}
