namespace Renvatix.PrintBridge.App.Hosting;

/// <summary>Kullanıcıya gösterilen adresler için Kestrel'in <b>gerçekten</b> dinlediği portlar.</summary>
public sealed class BridgeListenInfo
{
    public BridgeListenInfo(int httpPort, int? httpsPort)
    {
        HttpPort = httpPort;
        HttpsPort = httpsPort;
    }

    public int HttpPort { get; }

    public int? HttpsPort { get; }

    /// <remarks><see cref="AjanKapisi.SaglikYolu"/></remarks>
    public string DurumUrl => $"http://127.0.0.1:{HttpPort}{AjanKapisi.SaglikYolu}";
}
