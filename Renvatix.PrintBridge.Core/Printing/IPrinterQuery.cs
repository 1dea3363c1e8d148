using Renvatix.PrintBridge.Core.Contracts;

namespace Renvatix.PrintBridge.Core.Printing;

/// <summary>
/// İşletim sistemine kurulu yazıcıların sorgusu (Windows biriktiricisi ya da CUPS).
/// </summary>
public interface IPrinterQuery
{
    /// <summary>Kurulu yazıcılar; varsayılan olan işaretli.</summary>
    IReadOnlyList<PrinterInfoDTO> ListInstalled();

    /// <summary>Yazıcı adına göre bilinen bağlantı durumları; bilinmeyen yazıcı sözlükte yer almaz.</summary>
    Task<IReadOnlyDictionary<string, BaglantiDurumu>> BaglantiDurumlariAsync(CancellationToken ct = default);
}
