using Renvatix.PrintBridge.Core.Contracts;

namespace Renvatix.PrintBridge.Core.Security;

/// <summary>
/// Agent/Bridge v2 request imzasi dogrulayicisi.
/// </summary>
public interface IRequestSignatureVerifier
{
    /// <summary>En az bir dogrulama anahtari yapilandirilmis mi.</summary>
    bool IsConfigured { get; }

    /// <summary>Aktif dogrulama anahtarlarinin parmak izleri (tam key ifsa edilmez).</summary>
    IReadOnlyList<string> ParmakIzleri { get; }

    /// <summary>
    /// v2 emri icin imza dogrulamasi.
    /// </summary>
    AgentResponse<object> ValidateV2(PrintEmriDTO emir);
}
