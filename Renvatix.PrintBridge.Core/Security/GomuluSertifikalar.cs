/*
 * Loads the signing certificates embedded in this assembly as PEM resources and computes their
 * fingerprints.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Renvatix.PrintBridge.Core.Security;

/// <summary>
/// PrintAgent derlemesine gömülü imza sertifikaları.
/// </summary>
public static class GomuluSertifikalar
{
    // Sondaki nokta, ön ekin yalnız sertifika kaynaklarına uymasını sağlar.
    private const string KaynakOnEki = "PrintBridge.Sertifika.";

    /// <summary>
    /// An assembly with no matching resources yields an empty list.
    /// </summary>
    public static IReadOnlyList<X509Certificate2> Yukle()
    {
        var derleme = Assembly.GetExecutingAssembly();
        var sonuc = new List<X509Certificate2>();
        // Every manifest resource whose name starts with the prefix is read as one PEM
        // certificate.
        foreach (var ad in derleme.GetManifestResourceNames().Where(a => a.StartsWith(KaynakOnEki, StringComparison.Ordinal)))
        {
            using var akim = derleme.GetManifestResourceStream(ad)!;
            using var okuyucu = new StreamReader(akim);
            sonuc.Add(X509Certificate2.CreateFromPem(okuyucu.ReadToEnd().AsSpan()));
        }
        return sonuc;
    }

    /// <summary>
    /// The fingerprint is the SHA-256 of the certificate's DER bytes, written as 64 uppercase hex
    /// characters.
    /// </summary>
    public static string ParmakIzi(X509Certificate2 sertifika)
        => Convert.ToHexString(SHA256.HashData(sertifika.RawData));
}
