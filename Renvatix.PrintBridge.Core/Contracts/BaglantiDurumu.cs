namespace Renvatix.PrintBridge.Core.Contracts;

/// <summary>
/// Yazıcının fiilî bağlantı durumu.
/// </summary>
public enum BaglantiDurumu
{
    /// <summary>
    /// Zero is the default, so an unset value reads as unknown rather than connected.
    /// </summary>
    Bilinmiyor = 0,
    Bagli = 1,
    BagliDegil = 2,
}
