using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Renvatix.PrintBridge.Core.Profiles;
using Renvatix.PrintBridge.Core.Templates;

namespace Renvatix.PrintBridge.Core.Printing;

/// <summary>
/// TSPL etiket yazıcısı için kalibrasyon komutlarını ve test etiketlerini üretir.
/// </summary>
public static class CalibrationCommandBuilder
{
    /// <summary>Cetvel çizgilerinin etiketin üst kenarından uzaklığı (mm).</summary>
    public static readonly decimal[] CetvelCizgileriMm = [5.5m, 15.5m];

    /// <summary>Bir çizgi ile altındaki metnin birlikte kapladığı dikey pay (mm).</summary>
    public const decimal CizgiPayiMm = 4m;

    /// <summary>
    /// Both the left and right margin and the text line height are in mm.
    /// </summary>
    private const decimal KenarMm = 2m, MetinYuksekligiMm = 3m;

    private const int MetinPuani = 9;

    /// <summary>Etiket boyutunu ve boşluğu bildirip boşluk sensörünü ayarlatan komut.</summary>
    public static byte[] SensorKomutu(PrinterCalibration profil)
    {
        var ic = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        // Invariant culture keeps the decimal point, for example "SIZE 58.5 mm,40 mm". A comma
        // here would break the command's field separator.
        sb.AppendLine(ic, $"SIZE {profil.GenislikMm:0.##} mm,{profil.YukseklikMm:0.##} mm");
        sb.AppendLine(ic, $"GAP {profil.BoslukMm:0.##} mm,0");
        sb.AppendLine("GAPDETECT");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    /// <summary>Gömülü yazı tiplerini yazıcıya indiren işler, her yazı tipi için ayrı.</summary>
    public static IEnumerable<byte[]> YaziTipiIsleri()
    {
        foreach (var yazi in new[] { GomuluYaziTipi.Normal, GomuluYaziTipi.Kalin })
        {
            // The byte count declared in the command must equal the raw font bytes that follow it.
            var indir = Encoding.ASCII.GetBytes($"DOWNLOAD F,\"{yazi.YaziciDosyasi}\",{yazi.Baytlar.Length},");
            // The raw font bytes follow the header directly, and CRLF ends the job.
            yield return [.. indir, .. yazi.Baytlar, (byte)'\r', (byte)'\n'];
        }
    }

    /// <summary>Kaydırmasız basılan cetvel etiketi.</summary>
    public static PrintTemplate CetvelEtiketi(PrinterCalibration profil, string yazici)
        => Etiket(profil, 0m, $"{yazici} · Kalibrasyon etiketi");

    /// <summary>Profildeki dikey kaydırmayla basılan kontrol etiketi.</summary>
    public static PrintTemplate KontrolEtiketi(PrinterCalibration profil, string yazici)
        => Etiket(profil, profil.DikeyKaydirmaMm, $"{yazici} · Kontrol etiketi");

    /// <summary>Kağıt genişliğini ve Türkçe karakterleri gösteren test fişi.</summary>
    public static PrintTemplate KagitTesti(PrinterCalibration profil, string yazici)
        => new()
        {
            Kod = "kagit-testi",
            Tip = PrintTemplateTip.Fis,
            GenislikMm = profil.GenislikMm,
            Elements =
            [
                Metin("PrintAgent test baskısı", 2m, 40m),
                Metin(yazici, 8m, 40m),
                // Ondalık ayırıcı kültürden bağımsız olarak nokta olsun.
                Metin($"{profil.GenislikMm.ToString("0.##", CultureInfo.InvariantCulture)} mm · ŞĞİıÜÖÇ", 14m, 40m)
            ],
        };

    /// <summary>
    /// The ruler label places lines at fixed distances from the top edge, so printed positions can
    /// be measured against them.
    /// </summary>
    private static PrintTemplate Etiket(PrinterCalibration profil, decimal kaydirmaMm, string altMetin)
    {
        // Usable width after margins on both sides. For example, 58 mm gives 54 mm.
        var genislik = profil.GenislikMm - 2 * KenarMm;
        var elemanlar = new List<CanvasElement>();

        foreach (var y in CetvelCizgileriMm)
        {
            // Etikete sığmayan çizgi atlanır.
            if (y + CizgiPayiMm > profil.YukseklikMm) continue;
            elemanlar.Add(new CanvasElement
            {
                Type = LayoutBlockType.Line,
                XMm = KenarMm, YMm = y, WMm = genislik, HMm = 1m,
            });
            elemanlar.Add(Metin(
                $"{y.ToString("0.0", new CultureInfo("tr-TR"))} mm çizgisi",
                y + 1m, genislik));
        }

        // Example: a 40 mm label gives a footer at y = 35.
        var altY = profil.YukseklikMm - KenarMm - MetinYuksekligiMm;
        // Alt metin yalnız en alttaki elemanın altına sığıyorsa basılır; çizgi sığmadıysa etikete sığması yeter.
        if (altY >= (elemanlar.Count > 0 ? elemanlar.Max(o => o.YMm) + MetinYuksekligiMm : 0m))
            elemanlar.Add(Metin(altMetin, altY, genislik));

        return new PrintTemplate
        {
            Kod = "kalibrasyon",
            Tip = PrintTemplateTip.Etiket,
            GenislikMm = profil.GenislikMm,
            YukseklikMm = profil.YukseklikMm,
            BoslukMm = profil.BoslukMm,
            Koyuluk = profil.Koyuluk,
            Hiz = profil.Hiz,
            DikeyKaydirmaMm = kaydirmaMm,
            YaziTipiYuklu = profil.YaziTipiYuklu,
            Elements = elemanlar,
        };
    }

    private static CanvasElement Metin(string metin, decimal y, decimal genislik = 40m)
        => new()
        {
            Type = LayoutBlockType.Static,
            Text = metin,
            XMm = KenarMm, YMm = y,
            WMm = genislik, HMm = MetinYuksekligiMm,
            FontPt = MetinPuani,
        };
}
