/*
 * Turns a raw JSON value into a PrintTemplate and checks it against size and value limits,
 * returning a Turkish error message or null on success. Coz checks the JSON kind and UTF-8 size,
 * deserializes with web defaults and passes the result to Denetle. Denetle fills in null lists,
 * flattens nested elements and blocks through Duzlestir, and runs its checks in a fixed order,
 * stopping at the first failure. The out parameter is set only when every check passes.
 */
using System.Text;
using System.Text.Json;

namespace Renvatix.PrintBridge.Core.Templates;

public static class SablonDogrulayici
{
    public const int EnCokBayt = 64 * 1024;
    public const int EnCokOge = 200;
    private const decimal EnCokOgeMm = 1000;
    private const int EnCokFontPt = 72;
    private const int EnAzEnYuzde = 50;
    private const int EnCokEnYuzde = 150;
    private const decimal EnCokSayfaMm = 300;
    private const int EnCokGorselGenislikPx = 600;
    private const int EnCokGorselYukseklikPx = 400;
    private const string IkonOneki = "ikon.";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string? Coz(JsonElement ham, out PrintTemplate? sablon)
    {
        sablon = null;
        if (ham.ValueKind != JsonValueKind.Object) return "Şablon zorunlu.";
        // The limit is 65,536 bytes of the raw text encoded as UTF-8.
        if (Encoding.UTF8.GetByteCount(ham.GetRawText()) > EnCokBayt) return "Şablon 64 KB'den büyük olamaz.";
        PrintTemplate? t;
        try
        {
            t = JsonSerializer.Deserialize<PrintTemplate>(ham, Json);
        }
        catch (JsonException)
        {
            // Values of the wrong JSON type, such as a string where a number belongs, surface here
            // as JsonException.
            return "Şablon biçimi geçersiz.";
        }

        if (t is null) return "Şablon zorunlu.";
        string? hata = Denetle(t);
        if (hata is not null) return hata;
        sablon = t;
        return null;
    }

    private static string? Denetle(PrintTemplate s)
    {
        // JSON can set these lists to null explicitly, which overrides the initializers, so empty
        // lists are restored before anything counts them.
        s.Elements ??= [];
        s.Blocks ??= [];
        // Enum.IsDefined rejects numbers outside the declared members, which deserialization would
        // otherwise let through.
        if (!Enum.IsDefined(s.Tip) || !Enum.IsDefined(s.Yon)) return "Şablon tipi veya yönü geçersiz.";
        if (s.GenislikMm is < 1 or > EnCokSayfaMm || s.YukseklikMm is < 0 or > EnCokSayfaMm) return "Şablon ölçüsü sınır dışında.";
        if (s.Elements.Count == 0 && s.Blocks.Count == 0) return "Şablonda öğe yok.";

        var ogeler = Duzlestir(s.Elements).ToList();
        var bloklar = Duzlestir(s.Blocks).ToList();
        // The limit counts nested children too, so 150 elements plus 60 blocks, 210 in all, is
        // rejected.
        if (ogeler.Count + bloklar.Count > EnCokOge) return $"Şablonda en çok {EnCokOge} öğe olabilir.";

        if (ogeler.Any(o => !Enum.IsDefined(o.Type)) || bloklar.Any(b => !Enum.IsDefined(b.Type)))
            return "Şablon öğesinin tipi geçersiz.";
        if (ogeler.Any(o => MmDisi(o.XMm) || MmDisi(o.YMm) || MmDisi(o.WMm) || MmDisi(o.HMm)))
            return "Şablon öğesinin konumu sınır dışında.";
        if (ogeler.Any(o => o.FontPt is < 0 or > EnCokFontPt))
            return "Şablon öğesinin yazı boyutu sınır dışında.";
        if (ogeler.Any(o => o.Donus is not (0 or 90 or 270)))
            return "Şablon öğesinin dönüşü geçersiz.";
        if (ogeler.Any(o => o.EnYuzde is < EnAzEnYuzde or > EnCokEnYuzde))
            return "Şablon öğesinin yazı genişliği sınır dışında.";
        // An image is only allowed on a Logo element, and only if it is well formed.
        if (ogeler.Any(o => o.Gorsel is not null && (o.Type != LayoutBlockType.Logo || GorselGecersiz(o.Gorsel))))
            return "Şablon öğesinin görseli geçersiz.";
        // A path starting with "ikon." needs a Logo element with an image and a name of lowercase
        // ASCII letters only, so "ikon.telefon" passes while "ikon." and "ikon.Tel2" fail.
        if (ogeler.Any(o => o.Path?.StartsWith(IkonOneki, StringComparison.Ordinal) == true && IkonGecersiz(o)))
            return "Şablon öğesinin ikonu geçersiz.";
        return null;
    }

    /// <summary>
    /// Hex needs two characters per byte. For example, 20×10 px gives SatirBayti 3, so exactly
    /// 3×10×2 = 60 hex digits are required.
    /// </summary>
    private static bool GorselGecersiz(CanvasGorsel g) =>
        g.GenislikPx is < 1 or > EnCokGorselGenislikPx ||
        g.YukseklikPx is < 1 or > EnCokGorselYukseklikPx ||
        g.Hex is null || g.Hex.Length != g.SatirBayti * g.YukseklikPx * 2 ||
        !g.Hex.All(char.IsAsciiHexDigit);

    private static bool IkonGecersiz(CanvasElement o)
    {
        if (o.Type != LayoutBlockType.Logo || o.Gorsel is null) return true;
        // Path is non-null here because the caller only calls this after StartsWith returned true.
        string ad = o.Path![IkonOneki.Length..];
        return ad.Length == 0 || !ad.All(char.IsAsciiLetterLower);
    }

    private static bool MmDisi(decimal mm) => mm is < 0 or > EnCokOgeMm;

    private static IEnumerable<CanvasElement> Duzlestir(IEnumerable<CanvasElement> ogeler) =>
        ogeler.SelectMany(o => Duzlestir(o.Children ??= []).Prepend(o));

    private static IEnumerable<LayoutBlock> Duzlestir(IEnumerable<LayoutBlock> bloklar) =>
        bloklar.SelectMany(b => Duzlestir(b.Children ??= []).Prepend(b));
}
