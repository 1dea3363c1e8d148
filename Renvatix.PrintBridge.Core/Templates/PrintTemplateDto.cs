namespace Renvatix.PrintBridge.Core.Templates;

public enum PrintTemplateTip
{
    Fis = 0,
    Etiket = 1,
}

/// <summary>
/// Each member has a fixed number, so renumbering or reordering changes the meaning of any stored
/// integer value.
/// </summary>
public enum LayoutBlockType
{
    Static = 0,
    Field = 1,
    Path = 2,
    Line = 3,
    Repeat = 4,
    Barcode = 5,
    Logo = 6,
    Spacer = 7,
    Row = 8,
    Qr = 9,
}

/// <summary>Baski yonu.</summary>
public enum PrintOrientation
{
    /// <summary>Yön verilmemiş; dikey basılır.</summary>
    Unset = -1,

    /// <summary>0 derece.</summary>
    Dikey = 0,

    /// <summary>90 derece dondurulmus.</summary>
    Yatay = 90
}
