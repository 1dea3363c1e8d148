/*
 * Request body for YaziTipiYukleAsync; it names only the target printer, which may be null.
 */
namespace Renvatix.PrintBridge.Core.Contracts;

public sealed class YaziTipiYukleDTO
{
    public string? YaziciAdi { get; set; }
}
