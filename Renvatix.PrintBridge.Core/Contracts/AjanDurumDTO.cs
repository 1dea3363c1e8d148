namespace Renvatix.PrintBridge.Core.Contracts;

public sealed class AjanDurumDTO
{
    /// <summary>
    /// Ajanın konuştuğu protokol sürümü (AjanProtokolu.Surum).
    /// </summary>
    public int Protokol { get; set; }

    /// <summary>
    /// Empty when not set.
    /// </summary>
    public string UrunSurumu { get; set; } = string.Empty;
}
