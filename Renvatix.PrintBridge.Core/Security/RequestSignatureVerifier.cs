/*
 * Checks the RSA signature on a v2 print order against public keys taken from the given
 * certificates. ValidateV2 returns null when the order may proceed and an error response
 * otherwise. BuildCanonical defines the exact text that is signed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Renvatix.PrintBridge.Core.Contracts;
using Renvatix.PrintBridge.Core.Errors;

namespace Renvatix.PrintBridge.Core.Security;

/// <summary>
/// v2 zarfındaki imzayı doğrular (PKCS#1 v1.5, SHA-512).
/// Sertifikalar derlemeye gömülü. Halka açık anahtar sır değil.
/// </summary>
public sealed class RequestSignatureVerifier : IRequestSignatureVerifier, IDisposable
{
    private readonly RSA[] _anahtarlar;

    public RequestSignatureVerifier(IReadOnlyList<X509Certificate2> sertifikalar)
    {
        // Certificates without an RSA key are dropped here, but their fingerprints are still
        // listed.
        _anahtarlar = sertifikalar.Select(s => s.GetRSAPublicKey()).OfType<RSA>().ToArray();
        ParmakIzleri = sertifikalar.Select(GomuluSertifikalar.ParmakIzi).ToArray();
    }

    public bool IsConfigured => _anahtarlar.Length > 0;

    public IReadOnlyList<string> ParmakIzleri { get; }

    public AgentResponse<object>? ValidateV2(PrintEmriDTO emir)
    {
        // Having no usable key gives 503, and every other rejection below gives 401.
        if (!IsConfigured)
            return AgentResponse<object>.Fail(503, "Bu PrintAgent derlemesinde imza sertifikası yok.", PrintBridgeErrorCodes.SignatureNotConfigured);
        if (string.IsNullOrEmpty(emir.Signature))
            return AgentResponse<object>.Fail(401, "İmza eksik.", PrintBridgeErrorCodes.InvalidSignature);

        byte[] imza;
        try { imza = Convert.FromBase64String(emir.Signature); }
        catch (FormatException) { return AgentResponse<object>.Fail(401, "İmza base64 değil.", PrintBridgeErrorCodes.InvalidSignature); }

        var metin = Encoding.UTF8.GetBytes(BuildCanonical(emir.Nonce, emir.Command, emir.PayloadJson));
        // A signature that verifies under any one of the keys is accepted.
        var dogrulandi = _anahtarlar.Any(a => a.VerifyData(metin, imza, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1));
        return dogrulandi ? null : AgentResponse<object>.Fail(401, "İmza doğrulanamadı.", PrintBridgeErrorCodes.InvalidSignature);
    }

    /// <summary>
    /// The fields are joined with line feeds, so nonce abc, command print and payload {} give
    /// v2\nabc\nprint\n{}. That text is encoded as UTF-8 before verifying.
    /// </summary>
    public static string BuildCanonical(string nonce, string command, string payloadJson)
        => $"v2\n{nonce}\n{command}\n{payloadJson}";

    public void Dispose()
    {
        // Only the extracted keys are disposed here, and the certificates are left as they are.
        foreach (var anahtar in _anahtarlar) anahtar.Dispose();
    }
}
