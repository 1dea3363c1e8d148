namespace Renvatix.PrintBridge.Core.Templates;

/// <summary>Logonun 1-bit bitmap hali.</summary>
public sealed class CanvasGorsel
{
    /// <summary>
    /// The row byte count rounds up. A 10 px wide image needs 2 bytes per row.
    /// </summary>
    public int GenislikPx { get; set; }
    public int YukseklikPx { get; set; }

    /// <summary>Satır başına bayt (8 piksel bir bayt).</summary>
    public int SatirBayti => (GenislikPx + 7) / 8;

    /// <summary>Onaltılık bitmap verisi.</summary>
    public string Hex { get; set; } = "";
}
