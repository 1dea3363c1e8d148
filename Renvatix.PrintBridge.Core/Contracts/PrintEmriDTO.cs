namespace Renvatix.PrintBridge.Core.Contracts;

/// <summary>
/// İmzalı komut zarfı: sürüm, komut adı, JSON yük, nonce ve imza.
/// </summary>
public sealed class PrintEmriDTO
{
    /// <summary>
    /// Protocol version of the envelope.
    /// </summary>
    public int V { get; set; }

    public string Command { get; set; } = string.Empty;

    /// <summary>
    /// The payload is a string, so its exact bytes can be covered by the signature.
    /// </summary>
    public string PayloadJson { get; set; } = string.Empty;

    public string Nonce { get; set; } = string.Empty;

    public string Signature { get; set; } = string.Empty;
}
