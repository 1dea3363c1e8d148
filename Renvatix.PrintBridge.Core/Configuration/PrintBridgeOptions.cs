namespace Renvatix.PrintBridge.Core.Configuration;

/// <summary>
/// appsettings.json "PrintBridge" bölümü. Options pattern ile bağlanır.
/// </summary>
public sealed class PrintBridgeOptions
{
    public const string SectionName = "PrintBridge";

    public int HttpPort { get; set; } = 8189;

    public int HttpsPort { get; set; } = 8190;

    /// <summary>
    /// İzin verilen istek kaynakları.
    /// </summary>
    public string[] AllowedOrigins { get; set; } = [];

    /// <summary>Kullanıcının eklediği ek izinli kaynaklar.</summary>
    public string[] UserAllowedOrigins { get; set; } = [];

    /// <summary>
    /// A relative path is resolved against the process working directory.
    /// </summary>
    public string ProfilesFilePath { get; set; } = "printers.json";

    /// <summary>Private Network Access desteğinin açık olup olmadığı.</summary>
    public bool EnablePrivateNetworkAccess { get; set; } = true;

    public HttpsOptions Https { get; set; } = new();
}

public sealed class HttpsOptions
{
    public string? PfxPath { get; set; }

    /// <summary>
    /// PFX parolasının okunacağı ortam değişkeninin adı.
    /// </summary>
    public string PfxPasswordEnv { get; set; } = "PRINTBRIDGE_CERT_PASSWORD";
}
