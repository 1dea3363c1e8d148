/*
 * Carries a nonce string together with an integer GecerlilikSn value.
 */
namespace Renvatix.PrintBridge.Core.Contracts;

public sealed class NonceDTO
{
    public int GecerlilikSn { get; set; }

    public string Nonce { get; set; } = string.Empty;
}
