/*
 * Holds the mutable settings of one element placed on a canvas template: position and size in
 * millimetres, text styling, rotation, nested children and an optional raster image.
 */
namespace Renvatix.PrintBridge.Core.Templates;

public sealed class CanvasElement
{
    /// <summary>
    /// Each new instance gets its own short id, the first 8 hex characters of a fresh GUID.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public LayoutBlockType Type { get; set; } = LayoutBlockType.Path;
    public string? Path { get; set; }
    public string? Label { get; set; }
    public string? Text { get; set; }
    public decimal XMm { get; set; }
    public decimal YMm { get; set; }
    /// <summary>
    /// With the defaults, a new element is 40×6 mm, left-aligned and 10 pt.
    /// </summary>
    public decimal WMm { get; set; } = 40;
    public decimal HMm { get; set; } = 6;
    public string Align { get; set; } = "left";
    public int FontPt { get; set; } = 10;
    public bool Bold { get; set; }
    /// <summary>
    /// SablonDogrulayici only accepts values from 50 to 150 here, and FontPt from 0 to 72.
    /// </summary>
    public int EnYuzde { get; set; } = 100;
    public List<CanvasElement> Children { get; set; } = [];

    /// <summary>0, 90 ya da 270: öğenin dönüş açısı.</summary>
    public int Donus { get; set; } = 0;

    public string? RepeatPath { get; set; }

    /// <summary>Logo öğesi ise raster görsel; değilse kullanılmaz.</summary>
    public CanvasGorsel? Gorsel { get; set; }
}
