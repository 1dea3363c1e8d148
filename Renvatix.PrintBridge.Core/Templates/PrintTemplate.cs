/*
 * Describes a print template: its code, name, type and page size in millimetres, its canvas
 * elements or older blocks, and the gap, darkness, speed, vertical offset and orientation values.
 */
using System.Text.Json.Serialization;

namespace Renvatix.PrintBridge.Core.Templates;

public sealed class PrintTemplate
{
    public string Kod { get; set; } = "varsayilan-fis";
    public string Ad { get; set; } = "Varsayılan fiş";
    public PrintTemplateTip Tip { get; set; } = PrintTemplateTip.Fis;
    public decimal GenislikMm { get; set; } = 80;
    public List<CanvasElement> Elements { get; set; } = [];

    /// <summary>Eski düzen şablonları için.</summary>
    public List<LayoutBlock> Blocks { get; set; } = [];

    /// <summary>
    /// SablonDogrulayici accepts 0 to 300 mm here and 1 to 300 mm for GenislikMm.
    /// </summary>
    public decimal YukseklikMm { get; set; }
    public decimal BoslukMm { get; set; } = 3;
    public int Koyuluk { get; set; } = 12;
    public int Hiz { get; set; } = 3;

    /// <summary>
    /// Excluded from JSON, so it is never read from or written to a serialized template.
    /// </summary>
    [JsonIgnore]
    public bool YaziTipiYuklu { get; set; }

    public decimal DikeyKaydirmaMm { get; set; }
    public PrintOrientation Yon { get; set; } = PrintOrientation.Unset;
}
