using Renvatix.PrintBridge.Core.Contracts;

namespace Renvatix.PrintBridge.Core.Printing;

/// <summary>
/// Baskı kuyruğu bağlantı niteliklerinin saf haritası. EnumPrinters Level 2
/// alanlarındaki çevrimdışı ya da kullanılamaz nitelikleri BagliDegil'e düşürür;
/// aksi her durumda Bilinmiyor döner, Bagli hiçbir yolla dönmez.
/// </summary>
public static class WindowsBaglantiHaritasi
{
    /// <summary>PRINTER_ATTRIBUTE_WORK_OFFLINE (winspool.h).</summary>
    public const uint AttributeWorkOffline = 1024;

    /// <summary>PRINTER_STATUS_OFFLINE (winspool.h).</summary>
    public const uint StatusOffline = 128;

    /// <summary>PRINTER_STATUS_NOT_AVAILABLE (winspool.h).</summary>
    public const uint StatusNotAvailable = 0x1000;

    /// <summary>
    /// Either status bit alone is enough to treat the queue as offline.
    /// </summary>
    private const uint CevrimDisiDurumlar = StatusOffline | StatusNotAvailable;

    public static BaglantiDurumu Esle(uint attributes, uint status)
    {
        // Both flags clear proves nothing about the physical link, so this never returns Bagli.
        if ((attributes & AttributeWorkOffline) != 0 || (status & CevrimDisiDurumlar) != 0)
            return BaglantiDurumu.BagliDegil;
        return BaglantiDurumu.Bilinmiyor;
    }
}
