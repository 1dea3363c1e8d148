using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Renvatix.PrintBridge.Core.Contracts;
using Renvatix.PrintBridge.Core.Printing;
using Renvatix.PrintBridge.Core.Profiles;
using Renvatix.PrintBridge.Core.Templates;

namespace Renvatix.PrintBridge.Tests;

/// <summary>printDocument and the renderer's rules for ZPL, TSPL and ESC/POS.</summary>
public sealed class RendererTests
{
    /// <summary>
    /// 50 × 30 mm at 8 dots/mm is 400 × 240 dots, which gives ^PW400 and ^LL240 below.
    /// </summary>
    private const string Etiket = """
        {"tip":1,"genislikMm":50,"yukseklikMm":30,"boslukMm":2,"elements":[
          {"type":1,"label":"Ürün:","path":"ad","xMm":2,"yMm":1,"wMm":46,"hMm":5,"bold":true},
          {"type":0,"text":"ŞĞİıÜÖÇ","xMm":2,"yMm":7,"wMm":46,"hMm":5,"align":"right"},
          {"type":3,"xMm":2,"yMm":13,"wMm":46,"hMm":0.5},
          {"type":5,"path":"kod","xMm":2,"yMm":15,"wMm":30,"hMm":8},
          {"type":9,"path":"kod","xMm":35,"yMm":15,"wMm":12,"hMm":12},
          {"type":6,"xMm":2,"yMm":25,"wMm":2,"hMm":1,"gorsel":{"genislikPx":9,"yukseklikPx":1,"hex":"F080"}}]}
        """;

    /// <summary>
    /// The name holds a quote, a caret and a tilde so every language's escaping gets exercised.
    /// </summary>
    private static readonly JsonElement Belge = Json("""{"ad":"Ça\"y^~","kod":"86900"}""");

    private static int Bul(byte[] b, byte[] aranan) => b.AsSpan().IndexOf(aranan);

    private static JsonElement Json(string metin) => JsonDocument.Parse(metin).RootElement;

    private static PrintTemplate Sablon(string json)
    {
        // Coz returns null when there is no error.
        Assert.Null(SablonDogrulayici.Coz(Json(json), out var sablon));
        return sablon!;
    }

    private static string Metin(YaziciKomutDili dil, string sablon, JsonElement? belge = null)
        => Encoding.UTF8.GetString(new TemplateDocumentRenderer().Render(dil, belge ?? Belge, Sablon(sablon)));

    [Fact]
    public async Task PrintDocument_her_belgeyi_kopya_kez_yaziciya_gonderir()
    {
        using var yazici = new TestYazici();
        await using var app = Yardimci.Kur(Yardimci.Veri(yazicilar: Yardimci.TcpProfili("etiket", yazici.Port)));
        // Web defaults map the camelCase JSON onto the DTO.
        var istek = JsonSerializer.Deserialize<PrintDocumentRequestDTO>(
            $$"""{"yaziciAdi":"etiket","dil":0,"kopya":2,"sablon":{{Etiket}},"belgeler":[{"ad":"A","kod":"1"},{"ad":"B"}]}""",
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

        var sonuc = await app.Services.GetRequiredService<IPrintService>().PrintDocumentAsync(istek);

        Assert.True(sonuc.Succeeded);
        Assert.Contains("2 belge × 2 kopya", sonuc.Data!.Mesaj);
        var isler = (await yazici.BekleAsync(4)).Select(Encoding.UTF8.GetString).ToList();
        Assert.Equal(4, isler.Count);
        Assert.Equal(2, isler.Count(i => i.Contains("^FDÜrün: A^FS")));
        // The second document has no kod, so its jobs carry no barcode.
        Assert.Equal(2, isler.Count(i => i.Contains("^FDÜrün: B^FS") && !i.Contains("^BC")));
    }

    [Fact]
    public void Zpl()
    {
        var zpl = Metin(YaziciKomutDili.Zpl, Etiket);

        // ^CI28 selects UTF-8 for the field data.
        Assert.StartsWith("^XA\n^CI28\n^PW400\n^LL240\n", zpl);
        Assert.EndsWith("^XZ\n", zpl);
        // Bold prints twice; ^FH keeps "^" and "~" in data from ending the field.
        Assert.Contains("^FO16,8^A0N,28,28^FB368,1,0,L,0^FH^FDÜrün: Ça\"y_5E_7E^FS", zpl);
        // The bold second pass is offset 2 dots to the right.
        Assert.Contains("^FO18,8^A0N", zpl);
        Assert.Contains("^FO16,56^A0N,28,28^FB368,1,0,R,0^FH^FDŞĞİıÜÖÇ^FS", zpl);
        // A 0.5 mm line is 4 dots thick.
        Assert.Contains("^FO16,104^GB368,4,4^FS", zpl);
        // The barcode is 8 mm → 64 dots high.
        Assert.Contains("^FO16,120^BY2^BCN,64,Y,N,N^FH^FD86900^FS", zpl);
        // The QR is placed at 35 mm → 280.
        Assert.Contains("^FO280,120^BQN,2,4^FH^FDMA,86900^FS", zpl);
        // 9 pixels need 2 bytes per row; with 1 row the total is 2 bytes.
        Assert.Contains("^FO16,200^GFA,2,2,2,F080^FS", zpl);
    }

    [Fact]
    public void Tspl()
    {
        var baytlar = new TemplateDocumentRenderer().Render(YaziciKomutDili.Tspl, Belge, Sablon(Etiket));
        var tspl = Encoding.UTF8.GetString(baytlar);

        // DENSITY 12 and SPEED 3 are used when no calibration is applied.
        Assert.StartsWith("SIZE 50 mm,30 mm\r\nGAP 2 mm,0\r\nDENSITY 12\r\nSPEED 3\r\nDIRECTION 1\r\nREFERENCE 0,0\r\nSHIFT 0\r\nCODEPAGE UTF-8\r\nCLS\r\n", tspl);
        // TSPL escapes the quote as \["] and leaves ^ and ~ as they are.
        Assert.Contains("TEXT 16,8,\"0\",0,10,10,\"Ürün: Ça\\[\"]y^~\"\r\n", tspl);
        // BLOCK height is 5 mm → 40 dots; alignment 3 is right.
        Assert.Contains("BLOCK 16,56,368,40,\"0\",0,10,10,0,3,\"ŞĞİıÜÖÇ\"\r\n", tspl);
        Assert.Contains("BAR 16,104,368,4\r\n", tspl);
        Assert.Contains("BARCODE 16,120,\"128\",64,1,0,2,2,\"86900\"\r\n", tspl);
        Assert.Contains("QRCODE 280,120,M,4,A,0,\"86900\"\r\n", tspl);
        Assert.EndsWith("PRINT 1\r\n", tspl);
        // TSPL prints 0 bits black: the template's F0 80 arrives inverted.
        var bitmap = Encoding.ASCII.GetBytes("BITMAP 16,200,2,1,0,");
        var i = baytlar.AsSpan().IndexOf(bitmap);
        Assert.Equal(new byte[] { 0x0F, 0x7F }, baytlar[(i + bitmap.Length)..(i + bitmap.Length + 2)]);

        // With the fonts downloaded, text uses them, the bold face for bold.
        var sablon = Sablon(Etiket);
        sablon.YaziTipiYuklu = true;
        var yuklu = Encoding.UTF8.GetString(new TemplateDocumentRenderer().Render(YaziciKomutDili.Tspl, Belge, sablon));
        Assert.Contains($"TEXT 16,8,\"{GomuluYaziTipi.Kalin.YaziciDosyasi}\",0,10,10,", yuklu);
        Assert.Contains($"\"{GomuluYaziTipi.Normal.YaziciDosyasi}\",0,10,10,0,3,\"ŞĞİıÜÖÇ\"", yuklu);
    }

    [Fact]
    public void EscPos()
    {
        var b = new TemplateDocumentRenderer().Render(YaziciKomutDili.EscPos, Belge, Sablon(Etiket));
        var pc857 = CodePagesEncodingProvider.Instance.GetEncoding(857)!;

        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x74, 13 }, b[..5]);
        // Feed 8 dots to the first line, X 16, bold on, normal size, the text in PC857.
        Assert.Equal(new byte[] { 0x1B, 0x4A, 8, 0x1B, 0x24, 16, 0, 0x1B, 0x45, 1, 0x1D, 0x21, 0 }, b[5..18]);
        // PC857 is one byte per character, so the 12 characters take 12 bytes.
        Assert.Equal(pc857.GetBytes("Ürün: Ça\"y^~"), b[18..(18 + 12)]);
        var turkce = pc857.GetBytes("ŞĞİıÜÖÇ");
        Assert.Equal(new byte[] { 0x9E, 0xA6, 0x98, 0x8D, 0x9A, 0x99, 0x80 }, turkce);
        // Right-aligned inside 368 dots: 16 + 368 − 7 × 12.
        var sag = 16 + 368 - 7 * 12;
        // The feed is 48 because the second line sits at 7 mm → 56 dots and 8 were already fed.
        Assert.True(Bul(b, [0x1B, 0x4A, 48, 0x1B, 0x24, (byte)sag, (byte)(sag >> 8), 0x1B, 0x45, 0, 0x1D, 0x21, 0, .. turkce]) > 0);
        // GS k 73 is Code 128 with 7 data bytes: "{B" selects code set B, then the 5 digits.
        Assert.True(Bul(b, [0x1D, 0x6B, 73, 7, .. "{B86900"u8]) > 0);
        // The QR store length of 8 is the 3 command bytes plus the 5 data bytes.
        Assert.True(Bul(b, [0x1D, 0x28, 0x6B, 8, 0, 0x31, 0x50, 0x30, .. "86900"u8]) > 0);
        Assert.True(Bul(b, [0x1D, 0x76, 0x30, 0, 48, 0, 4, 0]) > 0);
        // The document ends with the paper cut GS V 66 0.
        Assert.Equal(new byte[] { 0x1D, 0x56, 66, 0 }, b[^4..]);
    }

    [Fact]
    public void Kalibrasyon_TSPL_etiketine_uygulanir()
    {
        var sablon = Sablon(Etiket);
        // Calibration replaces the size, gap, density and speed; −1.5 mm becomes SHIFT −12.
        new PrinterCalibration { GenislikMm = 58, YukseklikMm = 40, BoslukMm = 3, Koyuluk = 8, Hiz = 4, DikeyKaydirmaMm = -1.5m }
            .SablonaUygula(sablon, YaziciKomutDili.Tspl);

        var tspl = Encoding.UTF8.GetString(new TemplateDocumentRenderer().Render(YaziciKomutDili.Tspl, Belge, sablon));

        Assert.StartsWith("SIZE 58 mm,40 mm\r\nGAP 3 mm,0\r\nDENSITY 8\r\nSPEED 4\r\nDIRECTION 1\r\nREFERENCE 0,0\r\nSHIFT -12\r\n", tspl);
        // ZPL moves the elements themselves.
        sablon.DikeyKaydirmaMm = 2;
        // ZPL has no SHIFT, so the offset is added to y: 1 mm + 2 mm = 3 mm → 24.
        Assert.Contains("^FO16,24^A0N", Encoding.UTF8.GetString(new TemplateDocumentRenderer().Render(YaziciKomutDili.Zpl, Belge, sablon)));
    }

    [Fact]
    public void Yatay_sablon_90_derece_dondurulur()
    {
        const string Yatay = """
            {"tip":1,"genislikMm":60,"yukseklikMm":40,"yon":90,"elements":[
              {"type":0,"text":"A","xMm":2,"yMm":3,"wMm":20,"hMm":5},
              {"type":0,"text":"B","xMm":10,"yMm":10,"wMm":20,"hMm":5,"donus":270},
              {"type":6,"xMm":0,"yMm":0,"wMm":1,"hMm":1,"gorsel":{"genislikPx":2,"yukseklikPx":1,"hex":"80"}}]}
            """;
        var zpl = Metin(YaziciKomutDili.Zpl, Yatay);

        // Turned 90°, the 60 × 40 mm page becomes 320 dots wide and 480 long.
        Assert.Contains("^PW320\n^LL480\n", zpl);
        // For A, x = 320 − 3 × 8 − 5 × 8 = 256 and y = 2 × 8 = 16; the field turns with font
        // orientation R.
        Assert.Contains("^FO256,16^A0R,28,28^FB160,", zpl);
        // B's own 270° cancels the page turn, so it prints N at x = 320 − 80 − 40 = 200 and y =
        // 80.
        Assert.Contains("^FO200,80^A0N,28,28^FB40,", zpl);
        // The image turns too: 2 × 1 becomes 1 × 2, its left pixel on top.
        Assert.Contains("^FO312,0^GFA,2,2,1,8000^FS", zpl);
        // TSPL puts the same text at 296 and turns it with a rotation of 90.
        Assert.Contains("TEXT 296,16,\"0\",90,10,10,\"A\"", Metin(YaziciKomutDili.Tspl, Yatay));
        // With yon 0 nothing turns and A stays at 16,24.
        Assert.Contains("^FO16,24^A0N", Metin(YaziciKomutDili.Zpl, Yatay.Replace("\"yon\":90", "\"yon\":0")));
    }

    [Fact]
    public void Repeat_dizinin_her_kalemini_alt_alta_basar()
    {
        const string Fis = """
            {"genislikMm":80,"elements":[{"type":4,"repeatPath":"satirlar","xMm":5,"yMm":10,"hMm":4,"children":[
              {"type":2,"path":"ad","xMm":1,"yMm":0,"wMm":30,"hMm":4},
              {"type":6,"path":"ikon.yildiz","xMm":40,"yMm":0,"wMm":2,"hMm":2,"gorsel":{"genislikPx":1,"yukseklikPx":1,"hex":"80"}}]}]}
            """;
        var zpl = Metin(YaziciKomutDili.Zpl, Fis, Json("""{"satirlar":[{"ad":"x","ikon":{"yildiz":true}},{"ad":"y","ikon":{"yildiz":false}},{"ad":"z"}]}"""));

        // Item x is 5 mm + 1 mm = 48; rows start at 10 mm → 80 and step 4 mm → 32.
        Assert.Contains("^FO48,80^A0N,28,28^FB240,1,0,L,0^FH^FDx^FS", zpl);
        Assert.Contains("^FO48,112^A0N,28,28^FB240,1,0,L,0^FH^FDy^FS", zpl);
        Assert.Contains("^FO48,144^A0N,28,28^FB240,1,0,L,0^FH^FDz^FS", zpl);
        // The icon prints only where its value is there and not false; the receipt ends below the last item.
        Assert.Single(zpl.Split("^GFA").Skip(1));
        Assert.Contains("^FO360,80^GFA", zpl);
        // The length is 80 + 3 × 32 = 176.
        Assert.Contains("^LL176\n", zpl);
    }

    [Fact]
    public void Bloklar_satir_satir_basilir()
    {
        const string Eski = """
            {"genislikMm":60,"blocks":[{"type":0,"text":"BAŞLIK","align":"center","bold":true},{"type":3},
              {"type":4,"path":"kalemler","children":[{"type":8,"path":"ad","rightPath":"tutar"}]},{"type":7},{"type":1,"label":"Toplam","path":"toplam"}]}
            """;
        var zpl = Metin(YaziciKomutDili.Zpl, Eski, Json("""{"kalemler":[{"ad":"Çay","tutar":12.5},{"ad":"Su","tutar":5}],"toplam":17.5}"""));

        // Blocks stack from y 0 at the full 480-dot width (60 mm).
        Assert.Contains("^FO0,0^A0N,28,28^FB480,1,0,C,0^FH^FDBAŞLIK^FS", zpl);
        // The separator sits at 48, below the bold title.
        Assert.Contains("^FO0,48^GB480,2,2^FS", zpl);
        Assert.Contains("^FO0,64^A0N,28,28^FB480,1,0,L,0^FH^FDÇay^FS", zpl);
        // A type 8 row prints the left and right values on the same line.
        Assert.Contains("^FO0,64^A0N,28,28^FB480,1,0,R,0^FH^FD12.5^FS", zpl);
        Assert.Contains("^FO0,96^A0N,28,28^FB480,1,0,R,0^FH^FD5^FS", zpl);
        // The type 7 block takes one 32-dot row (128), so the total lands at 160.
        Assert.Contains("^FO0,160^A0N,28,28^FB480,1,0,L,0^FH^FDToplam 17.5^FS", zpl);
    }

    [Fact]
    public void DegersizYollar_eksik_ve_null_degerleri_bir_kez_listeler()
    {
        var sablon = Sablon("""
            {"elements":[{"type":2,"path":"a"},{"type":1,"path":"b"},{"type":2,"path":"a"},{"type":0,"path":"yok","text":"t"},
              {"type":6,"path":"ikon.x","gorsel":{"genislikPx":1,"yukseklikPx":1,"hex":"80"}},
              {"type":4,"repeatPath":"k","children":[{"type":2,"path":"c"}]},{"type":4,"path":"bos","children":[]}],
             "blocks":[{"type":8,"path":"d","rightPath":"e"}]}
            """);

        // Each missing or null path is listed once, in template order. The repeat child is checked
        // per item, a missing repeat array counts, and e counts even though d has a value. The
        // static text's and the image's paths are not reported.
        Assert.Equal(["a", "b", "c", "bos", "e"],
            TemplateDocumentRenderer.DegersizYollar(Json("""{"b":null,"k":[{"c":1},{"c":null}],"d":"var"}"""), sablon));
        // Empty arrays and a 0 count as values; with k empty, c is never checked.
        Assert.Empty(TemplateDocumentRenderer.DegersizYollar(Json("""{"a":1,"b":2,"k":[],"bos":[],"d":1,"e":0}"""), sablon));
    }
}
