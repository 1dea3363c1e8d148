namespace Renvatix.PrintBridge.Core.Contracts;

/// <summary>
/// Yazıcı komut dili.
/// </summary>
public enum YaziciKomutDili
{
    /// <summary>Zebra ZPL-II.</summary>
    Zpl = 0,

    /// <summary>TSC TSPL.</summary>
    Tspl = 1,

    /// <summary>Epson ESC/POS.</summary>
    EscPos = 2,
}
