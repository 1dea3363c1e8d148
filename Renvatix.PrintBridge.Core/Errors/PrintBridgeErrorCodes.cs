namespace Renvatix.PrintBridge.Core.Errors;

public static class PrintBridgeErrorCodes
{
    public const int ValidationError = 10009;

    public const int BusinessRule = 10020;

    /// <summary>
    /// Codes from 12000 up are for agent and transport errors; 100xx are general.
    /// </summary>
    public const int PrinterNotFound = 12000;

    public const int TransportFailure = 12001;

    /// <summary>İmzalı komutta eksik ya da hatalı imza.</summary>
    public const int InvalidSignature = 12005;

    /// <summary>İmza doğrulaması yapılandırılmamış.</summary>
    public const int SignatureNotConfigured = 12006;

    /// <summary>Nonce boş ya da geçersiz.</summary>
    public const int NonceGecersiz = 12007;

    /// <summary>Nonce sınırı dolu.</summary>
    public const int NonceSiniri = 12008;
}
