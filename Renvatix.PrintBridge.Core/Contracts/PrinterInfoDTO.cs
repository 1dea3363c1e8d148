/*
 * Printer entry; WindowsPrinterQuery.ListInstalled fills only the name and the default flag.
 */
namespace Renvatix.PrintBridge.Core.Contracts;

public sealed class PrinterInfoDTO
{
    public string Ad { get; set; } = string.Empty;

    public bool Varsayilan { get; set; }

    public string? Durum { get; set; }

    public BaglantiDurumu BaglantiDurumu { get; set; }
}
