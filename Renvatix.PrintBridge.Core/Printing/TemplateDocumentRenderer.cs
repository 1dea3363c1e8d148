/*
 * Turns a print template plus a JSON document into one ZPL label, one TSPL label or one ESC/POS
 * receipt. Render first lays out canvas elements (absolute mm boxes with nested rows and repeats)
 * or legacy blocks (stacked full-width lines) into a flat list of Cizim records in mm. It then
 * turns them for landscape, scales them to dots, applies the vertical shift and passes the list to
 * the writer for the chosen language. DegersizYollar walks the same template separately to report
 * data paths that have no value.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Renvatix.PrintBridge.Core.Contracts;
using Renvatix.PrintBridge.Core.Templates;

namespace Renvatix.PrintBridge.Core.Printing;

/// <summary>
/// Şablon + belge verisi → ZPL, TSPL ya da ESC/POS. Bir render tek etiket ya da tek fiştir.
/// Şablon ölçüleri mm'dir; yazıcılar 203 dpi (mm başına 8 nokta) basar.
/// </summary>
public sealed class TemplateDocumentRenderer : IDocumentRenderer
{
    /// <summary>
    /// 203 dpi ÷ 25.4 ≈ 8 dots per mm, so a 50 mm wide label is 400 dots.
    /// </summary>
    private const int MmNokta = 8;
    /// <summary>
    /// Paths with this prefix are show/hide switches: a missing value hides the element rather than
    /// being reported.
    /// </summary>
    private const string IkonOneki = "ikon.";

    /// <summary>
    /// Old layouts (Blocks) print one full-width line each: line height, font size and the height
    /// of a barcode or QR line, in mm and points.
    /// </summary>
    private const decimal BlokSatirMm = 4m, BlokBarkodMm = 10m, BlokKarekodMm = 20m;
    /// <summary>
    /// Also the default size for canvas text whose FontPt is zero or negative.
    /// </summary>
    private const int BlokPuani = 10;

    /// <summary>ESC/POS font A: 12 × 24 dots per character.</summary>
    private const int EscPosKarakterEni = 12, EscPosKarakterBoyu = 24;

    /// <summary>QR version 1–40 byte capacity at error correction level M.</summary>
    private static readonly int[] QrKapasiteM =
    [
        14, 26, 42, 62, 84, 106, 122, 152, 180, 213, 251, 287, 331, 362, 412, 450, 504, 560, 624, 666,
        711, 779, 857, 911, 997, 1059, 1125, 1190, 1264, 1370, 1452, 1538, 1628, 1722, 1809, 1911, 1989, 2099, 2213, 2331,
    ];

    /// <summary>
    /// Keeps decimal points in every command whatever the machine culture: 2.5 mm stays "2.5",
    /// never "2,5".
    /// </summary>
    private static readonly CultureInfo Ic = CultureInfo.InvariantCulture;

    // PC857 (Turkish) lives in the code pages provider, which .NET does not register by default.
    static TemplateDocumentRenderer() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    private enum Tur { Yazi, Kutu, Barkod, Karekod, Resim }

    /// <summary>One thing to draw: a box in mm on the canvas, then in dots on the page.</summary>
    private sealed record Cizim(Tur Tur, decimal X, decimal Y, decimal W, decimal H)
    {
        public string Metin { get; init; } = string.Empty;
        public int FontPt { get; init; } = BlokPuani;
        public bool Bold { get; init; }
        /// <summary>
        /// Character width as a percent of the normal width, applied to the font's width or
        /// multiplier by each writer.
        /// </summary>
        public int EnYuzde { get; init; } = 100;
        public string Align { get; init; } = "left";
        /// <summary>
        /// Rotation in degrees; the writers recognise 90, 180 and 270, and treat any other value as
        /// upright.
        /// </summary>
        public int Donus { get; init; }
        public CanvasGorsel? Gorsel { get; init; }
    }

    public byte[] Render(YaziciKomutDili dil, JsonElement data, PrintTemplate sablon)
    {
        var ogeler = new List<Cizim>();
        // A template with any canvas elements uses only those; Blocks are laid out only when
        // Elements is empty.
        if (sablon.Elements.Count > 0)
            Ogeler(sablon.Elements, data, 0m, 0m, ogeler);
        else
        {
            // Top of the next block line in mm, advanced by Bloklar through the ref.
            var y = 0m;
            Bloklar(sablon.Blocks, data, sablon.GenislikMm, ref y, ogeler);
        }

        // A receipt without a height runs down to its lowest element.
        var tuvalEni = sablon.GenislikMm;
        // Example: elements ending at Y + H of 12 and 30.5 mm give a 30.5 mm canvas; with no
        // elements the height is 0.
        var tuvalBoyu = sablon.YukseklikMm > 0 ? sablon.YukseklikMm : ogeler.Select(o => o.Y + o.H).DefaultIfEmpty(0m).Max();

        // A landscape canvas is printed turned 90° clockwise; ESC/POS prints line by line, upright.
        var dondur = sablon.Yon == PrintOrientation.Yatay && dil != YaziciKomutDili.EscPos;
        // TSPL shifts with its own SHIFT command; the others move every element.
        var kaydirma = dil == YaziciKomutDili.Tspl ? 0m : sablon.DikeyKaydirmaMm;
        // Turning happens in mm before scaling, because Dondur needs the canvas height in mm. The
        // shift is added to Y after turning, so it moves along the page's feed direction. Example:
        // X 2 mm, Y 3 mm with a 1 mm shift becomes 16, 32 dots.
        var sayfa = ogeler
            .Select(o => dondur ? Dondur(o, tuvalBoyu) : o)
            .Select(o => o with { X = o.X * MmNokta, Y = (o.Y + kaydirma) * MmNokta, W = o.W * MmNokta, H = o.H * MmNokta })
            .ToList();
        // A turned page swaps width and height: a 50 × 30 mm landscape canvas prints as a page 30
        // mm wide and 50 mm long.
        decimal sayfaEni = dondur ? tuvalBoyu : tuvalEni, sayfaBoyu = dondur ? tuvalEni : tuvalBoyu;

        // ZPL and ESC/POS take page sizes in dots; TSPL takes mm for its SIZE command.
        return dil switch
        {
            YaziciKomutDili.Zpl => Zpl(sayfa, N(sayfaEni * MmNokta), N(sayfaBoyu * MmNokta)),
            YaziciKomutDili.Tspl => Tspl(sayfa, sablon, sayfaEni, sayfaBoyu),
            YaziciKomutDili.EscPos => EscPos(sayfa, N(sayfaBoyu * MmNokta)),
            _ => throw new ArgumentOutOfRangeException(nameof(dil)),
        };
    }

    /// <summary>
    /// Distinct paths whose value is missing or null in the document; children of a Repeat are
    /// checked against each item. "ikon." paths are optional by design and never listed.
    /// </summary>
    public static IReadOnlyList<string> DegersizYollar(JsonElement belge, PrintTemplate sablon)
    {
        // Element and block paths are both collected, with repeats adding one check per item.
        // Distinct then lists a path missing in several items only once.
        var yollar = new List<string>();
        OgeYollari(sablon.Elements, belge, yollar);
        BlokYollari(sablon.Blocks, belge, yollar);
        return yollar.Distinct(StringComparer.Ordinal).ToList();
    }

    // ---- yerleşim (tuval, mm) ---------

    private static void Ogeler(IEnumerable<CanvasElement> ogeler, JsonElement belge, decimal ox, decimal oy, List<Cizim> liste)
    {
        foreach (var o in ogeler)
        {
            // Child positions are relative to their Row or Repeat parent, so offsets add up
            // through nesting.
            decimal x = ox + o.XMm, y = oy + o.YMm;
            // Base record for the element; each case copies it with its own kind, and cases that
            // draw nothing leave the list unchanged.
            var kutu = new Cizim(Tur.Yazi, x, y, o.WMm, o.HMm) { Donus = o.Donus };
            switch (o.Type)
            {
                case LayoutBlockType.Static:
                    Yazi(o.Text);
                    break;
                case LayoutBlockType.Path:
                    Yazi(Deger(belge, o.Path));
                    break;
                case LayoutBlockType.Field:
                    Yazi(Etiketli(o.Label, Deger(belge, o.Path)));
                    break;
                case LayoutBlockType.Line:
                    // Lines are drawn as filled boxes and are never rotated.
                    liste.Add(kutu with { Tur = Tur.Kutu, Donus = 0 });
                    break;
                case LayoutBlockType.Barcode or LayoutBlockType.Qr:
                    // The data value wins over the element's fixed Text; an empty code draws
                    // nothing.
                    var kod = Deger(belge, o.Path) ?? o.Text;
                    if (!string.IsNullOrEmpty(kod))
                        liste.Add(kutu with { Tur = o.Type == LayoutBlockType.Qr ? Tur.Karekod : Tur.Barkod, Metin = Tek(kod) });
                    break;
                case LayoutBlockType.Logo:
                    // With an ikon. path, the image prints unless the value is missing, JSON null
                    // or false, so true, a number or a string shows it. Without such a path, a
                    // Logo prints whenever it has an image.
                    var ikon = o.Path?.StartsWith(IkonOneki, StringComparison.Ordinal) == true;
                    if (o.Gorsel is not null && (!ikon || JsonPath.Select(belge, o.Path!) is { ValueKind: not (JsonValueKind.Null or JsonValueKind.False) }))
                        liste.Add(kutu with { Tur = Tur.Resim, Gorsel = o.Gorsel });
                    break;
                case LayoutBlockType.Row:
                    Ogeler(o.Children, belge, x, y, liste);
                    break;
                case LayoutBlockType.Repeat:
                    // Every array item is laid out with the same children, moved down by the
                    // element's height per item: with HMm 6, items start at y, y + 6, y + 12. A
                    // missing or non-array value draws nothing.
                    if (JsonPath.Select(belge, RepeatYolu(o)) is { ValueKind: JsonValueKind.Array } dizi)
                    {
                        var i = 0;
                        foreach (var kalem in dizi.EnumerateArray())
                            Ogeler(o.Children, kalem, x, y + i++ * o.HMm, liste);
                    }
                    break;
            }

            void Yazi(string? metin)
            {
                // Empty text adds no element, so missing data leaves no blank box behind.
                if (!string.IsNullOrEmpty(metin))
                    liste.Add(kutu with { Metin = Tek(metin), FontPt = o.FontPt > 0 ? o.FontPt : BlokPuani, Bold = o.Bold, EnYuzde = o.EnYuzde, Align = o.Align });
            }
        }
    }

    private static void Bloklar(IEnumerable<LayoutBlock> bloklar, JsonElement belge, decimal en, ref decimal y, List<Cizim> liste)
    {
        foreach (var b in bloklar)
        {
            // Each block starts as a full-width line at the running y.
            var satir = new Cizim(Tur.Yazi, 0m, y, en, BlokSatirMm) { Bold = b.Bold, Align = b.Align };
            switch (b.Type)
            {
                case LayoutBlockType.Static or LayoutBlockType.Path or LayoutBlockType.Field:
                    var metin = b.Type switch
                    {
                        LayoutBlockType.Static => b.Text,
                        LayoutBlockType.Path => Deger(belge, b.Path),
                        _ => Etiketli(b.Label, Deger(belge, b.Path)),
                    };
                    if (!string.IsNullOrEmpty(metin))
                        liste.Add(satir with { Metin = Tek(metin) });
                    break;
                case LayoutBlockType.Row:
                    // The left side takes the first non-empty of Label, Text and the Path value.
                    // The RightPath value sits on the same line, aligned right.
                    var sol = new[] { b.Label, b.Text, Deger(belge, b.Path) }.FirstOrDefault(s => !string.IsNullOrEmpty(s));
                    var sag = Deger(belge, b.RightPath);
                    if (!string.IsNullOrEmpty(sol))
                        liste.Add(satir with { Metin = Tek(sol), Align = "left" });
                    if (!string.IsNullOrEmpty(sag))
                        liste.Add(satir with { Metin = Tek(sag), Align = "right" });
                    break;
                case LayoutBlockType.Line:
                    // A rule is a 0.25 mm bar in the middle of its 4 mm line (Y + 2).
                    liste.Add(satir with { Tur = Tur.Kutu, Y = y + BlokSatirMm / 2, H = 0.25m });
                    break;
                case LayoutBlockType.Repeat:
                    // A repeat takes no height of its own; its children advance y once per item,
                    // and continue skips the common line advance.
                    if (JsonPath.Select(belge, b.Path ?? string.Empty) is { ValueKind: JsonValueKind.Array } dizi)
                        foreach (var kalem in dizi.EnumerateArray())
                            Bloklar(b.Children, kalem, en, ref y, liste);
                    continue;
                case LayoutBlockType.Barcode or LayoutBlockType.Qr:
                    var kod = Deger(belge, b.Path) ?? b.Text;
                    var qr = b.Type == LayoutBlockType.Qr;
                    var boy = qr ? BlokKarekodMm : BlokBarkodMm;
                    if (!string.IsNullOrEmpty(kod))
                        liste.Add(satir with { Tur = qr ? Tur.Karekod : Tur.Barkod, W = qr ? boy : en, H = boy, Metin = Tek(kod) });
                    y += boy;
                    continue;
            }
            // Every other block, Spacer and Logo included, takes one line.
            y += BlokSatirMm;
        }
    }

    private static void OgeYollari(IEnumerable<CanvasElement> ogeler, JsonElement belge, List<string> yollar)
    {
        foreach (var o in ogeler)
        {
            // Mirrors the traversal of Ogeler so that the reported paths are the ones layout
            // actually reads.
            if (o.Type == LayoutBlockType.Repeat)
                Dizi(belge, RepeatYolu(o), yollar, kalem => OgeYollari(o.Children, kalem, yollar));
            else if (o.Type == LayoutBlockType.Row)
                OgeYollari(o.Children, belge, yollar);
            else if (o.Type is LayoutBlockType.Path or LayoutBlockType.Field or LayoutBlockType.Barcode or LayoutBlockType.Qr)
                Degersiz(belge, o.Path, yollar);
        }
    }

    private static void BlokYollari(IEnumerable<LayoutBlock> bloklar, JsonElement belge, List<string> yollar)
    {
        foreach (var b in bloklar)
        {
            if (b.Type == LayoutBlockType.Repeat)
                Dizi(belge, b.Path, yollar, kalem => BlokYollari(b.Children, kalem, yollar));
            else if (b.Type is not (LayoutBlockType.Static or LayoutBlockType.Line or LayoutBlockType.Spacer or LayoutBlockType.Logo))
            {
                // Blocks other than static text, lines, spacers and logos read Path and RightPath.
                // Degersiz skips blank paths, so unset ones add nothing.
                Degersiz(belge, b.Path, yollar);
                Degersiz(belge, b.RightPath, yollar);
            }
        }
    }

    private static void Dizi(JsonElement belge, string? yol, List<string> yollar, Action<JsonElement> her)
    {
        // A missing repeat path is itself reported. A present value that is not an array is not
        // reported, and its children are not checked.
        Degersiz(belge, yol, yollar);
        if (!string.IsNullOrWhiteSpace(yol) && JsonPath.Select(belge, yol) is { ValueKind: JsonValueKind.Array } dizi)
            foreach (var kalem in dizi.EnumerateArray())
                her(kalem);
    }

    private static void Degersiz(JsonElement belge, string? yol, List<string> yollar)
    {
        // Listed only when the path finds nothing or JSON null; zero, false and strings count as
        // values.
        if (!string.IsNullOrWhiteSpace(yol) && !yol.StartsWith(IkonOneki, StringComparison.Ordinal)
            && JsonPath.Select(belge, yol) is null or { ValueKind: JsonValueKind.Null })
            yollar.Add(yol);
    }

    /// <summary>
    /// RepeatPath when it is set, otherwise Path.
    /// </summary>
    private static string RepeatYolu(CanvasElement o) => string.IsNullOrWhiteSpace(o.RepeatPath) ? o.Path ?? string.Empty : o.RepeatPath;

    private static string? Deger(JsonElement belge, string? yol)
        => string.IsNullOrWhiteSpace(yol) ? null : JsonPath.AsDisplay(JsonPath.Select(belge, yol));

    /// <summary>
    /// Joins label and value with a space, skipping empty parts: "No:" and "42" give "No: 42", and
    /// a missing value gives just "No:".
    /// </summary>
    private static string Etiketli(string? etiket, string? deger)
        => string.Join(" ", new[] { etiket, deger }.Where(s => !string.IsNullOrEmpty(s)));

    /// <summary>A line break in data would end a command line, so every value prints on one line.</summary>
    private static string Tek(string metin) => metin.ReplaceLineEndings(" ");

    /// <summary>Turns a canvas box 90° clockwise inside a canvas of the given height.</summary>
    private static Cizim Dondur(Cizim o, decimal tuvalBoyu) => o with
    {
        X = tuvalBoyu - o.Y - o.H,
        Y = o.X,
        W = o.H,
        H = o.W,
        Donus = (o.Donus + 90) % 360,
        Gorsel = o.Gorsel is null ? null : GorseliDondur(o.Gorsel),
    };

    /// <summary>
    /// Builds the bitmap turned 90° clockwise: new pixel (column c, row r) is old pixel x = r, y =
    /// oldHeight − 1 − c. A 16 × 8 image becomes 8 × 16.
    /// </summary>
    private static CanvasGorsel GorseliDondur(CanvasGorsel g)
    {
        var yeni = new CanvasGorsel { GenislikPx = g.YukseklikPx, YukseklikPx = g.GenislikPx };
        // Rows are padded to whole bytes using the new width's SatirBayti.
        var baytlar = new byte[yeni.SatirBayti * yeni.YukseklikPx];
        for (var r = 0; r < yeni.YukseklikPx; r++)
            for (var c = 0; c < yeni.GenislikPx; c++)
                if (Siyah(g, r, g.YukseklikPx - 1 - c))
                    baytlar[r * yeni.SatirBayti + c / 8] |= (byte)(0x80 >> (c % 8));
        yeni.Hex = Convert.ToHexString(baytlar);
        return yeni;
    }

    /// <summary>1 bit per pixel, most significant bit first, 1 = black.</summary>
    private static bool Siyah(CanvasGorsel g, int x, int y)
        => (Convert.FromHexString(g.Hex.AsSpan(2 * (y * g.SatirBayti + x / 8), 2))[0] & (0x80 >> (x % 8))) != 0;

    /// <summary>
    /// Halves round away from zero: 2.5 → 3, −2.5 → −3.
    /// </summary>
    private static int N(decimal nokta) => (int)Math.Round(nokta, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Points to dots at 203 dpi with integer division: 10 pt → 2030 / 72 = 28 dots, never below 1.
    /// </summary>
    private static int FontNokta(int pt) => Math.Max(1, pt * 203 / 72);

    private static bool Dik(Cizim o) => o.Donus is 90 or 270;

    /// <summary>Length of a text or barcode along its own direction, and its height across it.</summary>
    private static (int Boy, int En) Yonlu(Cizim o) => Dik(o) ? (N(o.H), N(o.W)) : (N(o.W), N(o.H));

    /// <summary>QR modules per side for the data at level M; the smallest version that holds it.</summary>
    private static int QrModul(string veri)
    {
        var uzunluk = Encoding.UTF8.GetByteCount(veri);
        // FindIndex gives −1 when the data is longer than version 40 holds, so surum is 0 and the
        // version-40 size is used. Example: 30 bytes → capacity 42 at index 2 → version 3 → 17 +
        // 12 = 29 modules.
        var surum = Array.FindIndex(QrKapasiteM, k => k >= uzunluk) + 1;
        return 17 + 4 * (surum > 0 ? surum : QrKapasiteM.Length);
    }

    /// <summary>
    /// Whole dots per module that fit the box's smaller side, clamped to 1..enCok. Example: a 20 mm
    /// box is 160 dots; 160 / 29 modules → 5.
    /// </summary>
    private static int QrBuyutme(Cizim o, int enCok) => Math.Clamp(Math.Min(N(o.W), N(o.H)) / QrModul(o.Metin), 1, enCok);

    // ---- ZPL ---------

    private static byte[] Zpl(List<Cizim> ogeler, int en, int boy)
    {
        var sb = new StringBuilder();
        // ^CI28 reads field data as UTF-8, which matches the bytes returned below. ^PW and ^LL set
        // the page size in dots, and ^LH0,0 puts home at the corner.
        sb.Append(Ic, $"^XA\n^CI28\n^PW{en}\n^LL{boy}\n^LH0,0\n");
        foreach (var o in ogeler)
        {
            int x = N(o.X), y = N(o.Y), w = N(o.W), h = N(o.H);
            // ZPL orientation letters: R 90°, I 180°, B 270°, N upright.
            var yon = o.Donus switch { 90 => 'R', 180 => 'I', 270 => 'B', _ => 'N' };
            switch (o.Tur)
            {
                case Tur.Yazi:
                    var f = FontNokta(o.FontPt);
                    // ^FB makes a one-line block as long as the text's own direction, so this
                    // alignment letter has a width to align within. Font height is f, and width is
                    // f scaled by EnYuzde.
                    var hiza = o.Align switch { "center" => 'C', "right" => 'R', _ => 'L' };
                    // Font 0 has no bold face: bold text is printed twice, two dots apart.
                    foreach (var dx in o.Bold ? new[] { 0, 2 } : [0])
                        sb.Append(Ic, $"^FO{x + dx},{y}^A0{yon},{f},{f * o.EnYuzde / 100}^FB{Yonlu(o).Boy},1,0,{hiza},0^FH^FD{ZplVeri(o.Metin)}^FS\n");
                    break;
                case Tur.Kutu:
                    // With border thickness equal to the smaller side, ^GB fills the box solid.
                    // Every value is at least 1 dot, so thin rules still print.
                    sb.Append(Ic, $"^FO{x},{y}^GB{Math.Max(w, 1)},{Math.Max(h, 1)},{Math.Max(Math.Min(w, h), 1)}^FS\n");
                    break;
                case Tur.Barkod:
                    // Code 128 with a 2-dot module; its height is the box's size across the code,
                    // and Y prints the readable text line.
                    sb.Append(Ic, $"^FO{x},{y}^BY2^BC{yon},{Math.Max(Yonlu(o).En, 1)},Y,N,N^FH^FD{ZplVeri(o.Metin)}^FS\n");
                    break;
                case Tur.Karekod:
                    // QR model 2; MA in the data means error level M with automatic input,
                    // matching the capacity table used for magnification.
                    sb.Append(Ic, $"^FO{x},{y}^BQN,2,{QrBuyutme(o, 10)}^FH^FDMA,{ZplVeri(o.Metin)}^FS\n");
                    break;
                case Tur.Resim:
                    var g = o.Gorsel!;
                    var toplam = g.SatirBayti * g.YukseklikPx;
                    // ^GFA takes ASCII hex with the total byte count, given twice, and the bytes
                    // per row.
                    sb.Append(Ic, $"^FO{x},{y}^GFA,{toplam},{toplam},{g.SatirBayti},{g.Hex.ToUpperInvariant()}^FS\n");
                    break;
            }
        }
        sb.Append("^XZ\n");
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Field data goes through ^FH, whose escape character is "_": "^", "~" and "_" itself are
    /// written as hex, so data can never end the field or start a command.
    /// </summary>
    private static string ZplVeri(string metin)
        => metin.Replace("_", "_5F").Replace("^", "_5E").Replace("~", "_7E");

    // ---- TSPL ---------

    private static byte[] Tspl(List<Cizim> ogeler, PrintTemplate s, decimal enMm, decimal boyMm)
    {
        using var cikti = new MemoryStream();
        // Every TSPL command line ends in CR LF; text is written as UTF-8.
        void Yaz(string satir) => cikti.Write(Encoding.UTF8.GetBytes(satir + "\r\n"));

        // Sizes in mm with at most two decimals, e.g. "SIZE 50.5 mm,30 mm".
        Yaz(string.Format(Ic, "SIZE {0:0.##} mm,{1:0.##} mm", enMm, boyMm));
        // A receipt is continuous paper: no gap.
        Yaz(s.Tip == PrintTemplateTip.Etiket ? string.Format(Ic, "GAP {0:0.##} mm,0", s.BoslukMm) : "GAP 0,0");
        Yaz(string.Format(Ic, "DENSITY {0}", s.Koyuluk));
        Yaz(string.Format(Ic, "SPEED {0}", s.Hiz));
        Yaz("DIRECTION 1");
        Yaz("REFERENCE 0,0");
        // The vertical shift is sent as dots, e.g. 1.5 mm → 12, which is why Render moved nothing
        // for TSPL.
        Yaz(string.Format(Ic, "SHIFT {0}", N(s.DikeyKaydirmaMm * MmNokta)));
        // Matches the UTF-8 bytes Yaz writes for text.
        Yaz("CODEPAGE UTF-8");
        // Clears the image buffer before anything is drawn.
        Yaz("CLS");

        foreach (var o in ogeler)
        {
            var (x, y) = TsplCapa(o);
            switch (o.Tur)
            {
                case Tur.Yazi:
                    // The downloaded fonts when the printer has them (bold has its own face), else
                    // the built-in scalable font 0, which has no bold: bold text prints twice.
                    var yaziTipi = !s.YaziTipiYuklu ? "0" : (o.Bold ? GomuluYaziTipi.Kalin : GomuluYaziTipi.Normal).YaziciDosyasi;
                    // Width multiplier is the point size scaled by EnYuzde: 10 pt at 150% gives
                    // 15, and never less than 1.
                    var xm = Math.Max(1, o.FontPt * o.EnYuzde / 100);
                    // BLOCK alignment codes: 2 centre, 3 right. Left-aligned text uses TEXT, which
                    // needs no box width.
                    var hiza = o.Align switch { "center" => 2, "right" => 3, _ => 1 };
                    var (uzunluk, kalinlik) = Yonlu(o);
                    foreach (var dx in o.Bold && !s.YaziTipiYuklu ? new[] { 0, 1 } : [0])
                        Yaz(hiza == 1
                            ? string.Format(Ic, "TEXT {0},{1},\"{2}\",{3},{4},{5},\"{6}\"", x + dx, y, yaziTipi, o.Donus, xm, o.FontPt, TsplVeri(o.Metin))
                            : string.Format(Ic, "BLOCK {0},{1},{2},{3},\"{4}\",{5},{6},{7},0,{8},\"{9}\"", x + dx, y, uzunluk, kalinlik, yaziTipi, o.Donus, xm, o.FontPt, hiza, TsplVeri(o.Metin)));
                    break;
                case Tur.Kutu:
                    // BAR always takes the top-left corner and has no rotation, so it uses the box
                    // corner rather than TsplCapa; QRCODE below does the same with rotation 0.
                    Yaz(string.Format(Ic, "BAR {0},{1},{2},{3}", N(o.X), N(o.Y), Math.Max(N(o.W), 1), Math.Max(N(o.H), 1)));
                    break;
                case Tur.Barkod:
                    Yaz(string.Format(Ic, "BARCODE {0},{1},\"128\",{2},1,{3},2,2,\"{4}\"", x, y, Math.Max(Yonlu(o).En, 1), o.Donus, TsplVeri(o.Metin)));
                    break;
                case Tur.Karekod:
                    Yaz(string.Format(Ic, "QRCODE {0},{1},M,{2},A,0,\"{3}\"", N(o.X), N(o.Y), QrBuyutme(o, 10), TsplVeri(o.Metin)));
                    break;
                case Tur.Resim:
                    var g = o.Gorsel!;
                    // The BITMAP header is ASCII text, followed directly by the raw bitmap bytes
                    // with no quoting.
                    cikti.Write(Encoding.ASCII.GetBytes(string.Format(Ic, "BITMAP {0},{1},{2},{3},0,", N(o.X), N(o.Y), g.SatirBayti, g.YukseklikPx)));
                    // TSPL's bit sense is the reverse of the template's: 0 prints black.
                    cikti.Write(Convert.FromHexString(g.Hex).Select(b => (byte)~b).ToArray());
                    // Ends the BITMAP command with CR LF after the binary data.
                    Yaz(string.Empty);
                    break;
            }
        }
        // Prints one copy of the buffer.
        Yaz("PRINT 1");
        return cikti.ToArray();
    }

    /// <summary>TSPL turns text and barcodes about their first corner, so the anchor turns too.</summary>
    private static (int X, int Y) TsplCapa(Cizim o) => o.Donus switch
    {
        90 => (N(o.X + o.W), N(o.Y)),
        180 => (N(o.X + o.W), N(o.Y + o.H)),
        270 => (N(o.X), N(o.Y + o.H)),
        _ => (N(o.X), N(o.Y)),
    };

    /// <summary>A double quote would end the TSPL string; TSPL writes it as \["].</summary>
    private static string TsplVeri(string metin) => metin.Replace("\"", "\\[\"]");

    // ---- ESC/POS ---------

    private static byte[] EscPos(List<Cizim> ogeler, int boy)
    {
        // Resolving code page 857 relies on the provider registered in the static constructor.
        var pc857 = Encoding.GetEncoding(857);
        // ESC @ resets the printer, and ESC t selects the character table the PC857 text bytes
        // below are printed with.
        var b = new List<byte> { 0x1B, 0x40, 0x1B, 0x74, 13 };
        // konum is the vertical position in dots reached so far. satirVar marks text sent but not
        // yet printed; ESC J prints the pending line as it feeds.
        var konum = 0;
        var satirVar = false;

        // Prints the pending text line and feeds down to y (ESC J feeds at most 255 dots at a time).
        void Besle(int y)
        {
            // Example: feeding from 0 to 600 dots sends ESC J 255, 255, then 90. With text pending
            // and no distance, a single ESC J 0 prints the line.
            var fark = Math.Max(0, y - konum);
            if (!satirVar && fark == 0) return;
            do
            {
                var n = Math.Min(255, fark);
                b.AddRange([0x1B, 0x4A, (byte)n]);
                fark -= n;
            } while (fark > 0);
            satirVar = false;
            // konum never moves back up.
            konum = Math.Max(konum, y);
        }

        // Elements go out top to bottom, then left to right, because the paper only moves forward.
        foreach (var o in ogeler.OrderBy(o => N(o.Y)).ThenBy(o => N(o.X)))
        {
            int x = N(o.X), y = Math.Max(0, N(o.Y)), w = N(o.W), h = N(o.H);
            // Text on the current line joins it. Anything else, and text further down, first
            // prints the pending line and feeds to its y.
            if (o.Tur != Tur.Yazi || y > konum)
                Besle(y);
            switch (o.Tur)
            {
                case Tur.Yazi:
                    // Height multiplier is font dots over the 24-dot cell, clamped to 1..8: 10 pt
                    // = 28 dots → 1, and 20 pt = 56 → 2.
                    var kat = Math.Clamp((int)Math.Round(FontNokta(o.FontPt) / (decimal)EscPosKarakterBoyu), 1, 8);
                    var enKat = Math.Clamp((int)Math.Round(kat * o.EnYuzde / 100m), 1, 8);
                    var metin = pc857.GetBytes(o.Metin);
                    // Free width inside the box decides the alignment; text wider than its box
                    // starts at x.
                    var bosluk = w - metin.Length * EscPosKarakterEni * enKat;
                    var sol = x + Math.Max(0, o.Align switch { "center" => bosluk / 2, "right" => bosluk, _ => 0 });
                    // ESC $ sets the absolute position (low, high byte), ESC E turns bold on or
                    // off, and GS ! packs the width multiplier in the high nibble and the height
                    // multiplier in the low.
                    b.AddRange([0x1B, 0x24, (byte)sol, (byte)(sol >> 8), 0x1B, 0x45, (byte)(o.Bold ? 1 : 0), 0x1D, 0x21, (byte)((enKat - 1) << 4 | (kat - 1))]);
                    b.AddRange(metin);
                    satirVar = true;
                    break;
                case Tur.Kutu:
                    // A box prints as a solid raster at once, so konum advances by its height.
                    Raster(b, x, w, Math.Max(h, 1), (_, _) => true);
                    konum += Math.Max(h, 1);
                    break;
                case Tur.Resim:
                    var g = o.Gorsel!;
                    Raster(b, x, g.GenislikPx, g.YukseklikPx, (px, r) => Siyah(g, px, r));
                    konum += g.YukseklikPx;
                    break;
                case Tur.Barkod:
                    // Code 128 set B: printable ASCII only.
                    var veri = Encoding.ASCII.GetBytes("{B" + new string(o.Metin.Where(c => c is >= ' ' and <= '~').ToArray()));
                    // GS h sets the height, GS w sets module width 2 and GS H 2 prints the text
                    // below. GS k 73 takes one length byte, so the data, led by {B for set B, is
                    // cut to 255 bytes.
                    b.AddRange([0x1D, 0x68, (byte)Math.Clamp(h, 1, 255), 0x1D, 0x77, 2, 0x1D, 0x48, 2, 0x1D, 0x6B, 73, (byte)Math.Min(veri.Length, 255)]);
                    b.AddRange(veri.Take(255));
                    konum += h;
                    break;
                case Tur.Karekod:
                    var qr = Encoding.UTF8.GetBytes(o.Metin);
                    // The store command's length counts the data plus its three header bytes.
                    var uz = qr.Length + 3;
                    // The GS ( k sequence selects model 2, then sets the module size, error level
                    // M and stores the data; the final call prints the stored symbol.
                    b.AddRange([0x1D, 0x28, 0x6B, 4, 0, 0x31, 0x41, 0x32, 0]);
                    b.AddRange([0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x43, (byte)QrBuyutme(o, 16)]);
                    b.AddRange([0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x45, 0x31]);
                    b.AddRange([0x1D, 0x28, 0x6B, (byte)uz, (byte)(uz >> 8), 0x31, 0x50, 0x30]);
                    b.AddRange(qr);
                    b.AddRange([0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x51, 0x30]);
                    // The symbol is taken as a square of the box's smaller side.
                    konum += Math.Min(w, h);
                    break;
            }
        }

        // Feeds to at least the template height, so a short receipt keeps its full length.
        Besle(Math.Max(boy, konum));
        // Feed past the tear bar, then a partial cut.
        b.AddRange([0x1B, 0x64, 3, 0x1D, 0x56, 66, 0]);
        return b.ToArray();
    }

    /// <summary>GS v 0 raster of w × h dots starting x dots from the left edge.</summary>
    private static void Raster(List<byte> b, int x, int w, int h, Func<int, int, bool> siyah)
    {
        // Each row spans from the left edge to x + w, rounded up to whole bytes; the white pixels
        // left of x position the image. Example: x 10, w 20 → 4 bytes per row.
        var satirBayti = (x + w + 7) / 8;
        // GS v 0 in normal mode, followed by width in bytes and height in dots, each as low byte
        // then high byte.
        b.AddRange([0x1D, 0x76, 0x30, 0, (byte)satirBayti, (byte)(satirBayti >> 8), (byte)h, (byte)(h >> 8)]);
        for (var r = 0; r < h; r++)
            for (var i = 0; i < satirBayti; i++)
            {
                byte bayt = 0;
                for (var bit = 0; bit < 8; bit++)
                {
                    // px is this bit's image column; bits before x or past the width stay 0.
                    var px = i * 8 + bit - x;
                    if (px >= 0 && px < w && siyah(px, r))
                        bayt |= (byte)(0x80 >> bit);
                }
                b.Add(bayt);
            }
    }
}
