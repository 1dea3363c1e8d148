namespace Renvatix.PrintBridge.Core.Printing;

/// <summary>
/// TSPL yazıcılara indirilen gömülü TrueType yazı tipleri (DejaVu Sans; lisansı fonts/ altında).
/// Türkçe harfleri kapsar.
/// </summary>
public sealed class GomuluYaziTipi
{
    private const string KaynakOnEki = "PrintBridge.YaziTipi.";

    private readonly Lazy<byte[]> _baytlar;

    private GomuluYaziTipi(string yaziciDosyasi, string kaynak)
    {
        YaziciDosyasi = yaziciDosyasi;
        _baytlar = new Lazy<byte[]>(() => Oku(kaynak));
    }

    /// <summary>Düz yazı tipi.</summary>
    public static GomuluYaziTipi Normal { get; } = new("DEJAVU.TTF", "DejaVuSans.ttf");

    /// <summary>Kalın yazı tipi.</summary>
    public static GomuluYaziTipi Kalin { get; } = new("DEJAVUB.TTF", "DejaVuSans-Bold.ttf");

    /// <summary>Yazıcıdaki dosya adı; TSPL TEXT komutu yazı tipini bu adla seçer.</summary>
    public string YaziciDosyasi { get; }

    /// <summary>TrueType dosyasının baytları.</summary>
    public byte[] Baytlar => _baytlar.Value;

    private static byte[] Oku(string kaynak)
    {
        using var akim = typeof(GomuluYaziTipi).Assembly.GetManifestResourceStream(KaynakOnEki + kaynak)
            ?? throw new InvalidOperationException("Gömülü yazı tipi yok: " + kaynak);
        using var bellek = new MemoryStream();
        akim.CopyTo(bellek);
        return bellek.ToArray();
    }
}
