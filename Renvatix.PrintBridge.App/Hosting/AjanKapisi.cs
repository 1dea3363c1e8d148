using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace Renvatix.PrintBridge.App.Hosting;

/// <summary>
/// Ajanın dış dünyaya açılan <b>tek</b> yüzü.
/// Her istek burada geçer; Host ve Origin denetiminden geçmeyen istek 403 ile geri çevrilir.
/// </summary>
public sealed class AjanKapisi
{
    /// <summary>Ajan protokolünü taşıyan akışın yolu.</summary>
    public const string WsYolu = "/ws/print";

    /// <summary>Saf JSON durum ucu: <c>/api/Health/Check</c>.</summary>
    public const string SaglikUcu = "/api/Health/Check";

    /// <summary>Yerel durum sayfası yolu.</summary>
    public const string SaglikYolu = "/saglik";

    private readonly RequestDelegate _next;
    private readonly OriginAllowlist _izinler;
    private readonly HashSet<string> _hostlar;

    public AjanKapisi(RequestDelegate next, OriginAllowlist izinler, BridgeListenInfo dinleme)
    {
        _next = next;
        _izinler = izinler;
        _hostlar = IzinliHostlar(dinleme);
    }

    public Task Invoke(HttpContext context)
    {
        return Izinli(context.Request) ? _next(context) : Reddet(context);
    }

    /// <summary>
    /// Host her uçta sınanır; yalnız akış ucu, durum sayfası ve durum ucu açıktır.
    /// </summary>
    private bool Izinli(HttpRequest istek)
    {
        // Host is compared as the raw header text, so a name outside the three forms, a missing
        // port or an unlistened port gets 403.
        if (!_hostlar.Contains(istek.Headers.Host.ToString()))
            return false;

        var origin = istek.Headers.Origin;
        var yol = istek.Path.Value;

        // Akış: yalnız izinli siteden gelen GET.
        if (Esit(yol, WsYolu))
            return HttpMethods.IsGet(istek.Method) && _izinler.IsAllowed(origin.ToString());

        // Durum sayfası: yalnız tarayıcıda doğrudan açılan (Origin'siz) GET.
        if (Esit(yol, SaglikYolu))
            return HttpMethods.IsGet(istek.Method) && StringValues.IsNullOrEmpty(origin);

        // Every path other than the three named ones is refused here, so a new endpoint needs its
        // own rule above.
        if (!Esit(yol, SaglikUcu))
            return false;

        // Durum ucu ön uçuşu: izinli site ve yalnız GET isteği için.
        if (HttpMethods.IsOptions(istek.Method))
        {
            // Preflight passes only when the browser announces GET as the real method; any other
            // requested method is refused.
            return _izinler.IsAllowed(origin.ToString())
                && HttpMethods.IsGet(istek.Headers.AccessControlRequestMethod.ToString());
        }

        // A GET without Origin (typed in the browser or a local tool) is accepted; one with Origin
        // must be on the allowlist.
        return HttpMethods.IsGet(istek.Method)
            && (StringValues.IsNullOrEmpty(origin) || _izinler.IsAllowed(origin.ToString()));
    }

    /// <summary>
    /// Paths match case-insensitively, so "/WS/Print" counts as the stream path.
    /// </summary>
    private static bool Esit(string? yol, string beklenen)
        => string.Equals(yol, beklenen, StringComparison.OrdinalIgnoreCase);

    /// <summary>Gövdesiz bir 403 döner.</summary>
    private static Task Reddet(HttpContext context)
    {
        // No body is written; the pipeline ends here because _next is not called.
        context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
        return Task.CompletedTask;
    }

    /// <summary>İzinli Host değerleri: dinlenen her port, her üç ad biçiminde.</summary>
    private static HashSet<string> IzinliHostlar(BridgeListenInfo dinleme)
    {
        var portlar = dinleme.HttpsPort is { } https ? new[] { dinleme.HttpPort, https } : [dinleme.HttpPort];
        var hostlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var ad in new[] { "127.0.0.1", "localhost", "[::1]" })
            foreach (var port in portlar)
                hostlar.Add($"{ad}:{port}");
        return hostlar;
    }
}
