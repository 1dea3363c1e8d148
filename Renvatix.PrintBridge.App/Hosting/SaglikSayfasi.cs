/*
 * Builds the local status page as a small HTML document listing version, protocol, ports, signing
 * fingerprints, allowed sites and data folder. It writes the page with headers that disable
 * caching, framing, content sniffing and script loading. Satir HTML-encodes every label and value,
 * so characters such as < in site names or paths show as text.
 */
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Http;
using Renvatix.PrintBridge.Core.Contracts;
using Renvatix.PrintBridge.Core.Security;

namespace Renvatix.PrintBridge.App.Hosting;

/// <summary>
/// Yerel durum sayfası (<see cref="AjanKapisi.SaglikYolu"/>) içeriği.
/// </summary>
public static class SaglikSayfasi
{
    public static Task YazAsync(
        HttpContext context,
        BridgeListenInfo dinleme,
        OriginAllowlist izinler,
        AppDataPaths veri,
        IRequestSignatureVerifier imza)
    {
        // With HTTP 5000 and HTTPS 5001 this reads "5000, 5001"; without HTTPS it is just "5000".
        var portlar = dinleme.HttpsPort is { } https ? $"{dinleme.HttpPort}, {https}" : $"{dinleme.HttpPort}";

        // Fingerprints are joined by newlines, which the browser shows as plain spaces inside the
        // dd element.
        var imzaSatiri = imza.IsConfigured
            ? string.Join(
                Environment.NewLine,
                imza.ParmakIzleri)
            : "İmza sertifikası yok: bu derleme emir basamaz.";

        var html = new StringBuilder(
            "<!doctype html><html lang=\"tr\"><meta charset=\"utf-8\"><title>PrintAgent durum</title><h1>PrintAgent</h1><dl>");
        Satir(html, "Sürüm", AjanSurumu.Deger);
        Satir(html, "Protokol", $"{AjanProtokolu.Surum}");
        Satir(html, "Portlar", portlar);
        Satir(html, "İmza sertifikası (SHA-256)", imzaSatiri);
        Satir(html, "İzinli siteler", string.Join(", ", izinler.Tumu));
        Satir(html, "Veri klasörü", veri.Directory);
        html.Append("</dl></html>");

        var response = context.Response;
        response.ContentType = "text/html; charset=utf-8";
        response.Headers.CacheControl = "no-store";
        // default-src 'none' blocks scripts, images and other resources, allowing only inline
        // styles, and frame-ancestors 'none' stops embedding in frames.
        response.Headers.ContentSecurityPolicy = "default-src 'none'; style-src 'unsafe-inline'; frame-ancestors 'none'";
        response.Headers.XContentTypeOptions = "nosniff";

        return response.WriteAsync(html.ToString());
    }

    private static void Satir(StringBuilder html, string ad, string deger)
        => html.Append("<dt>").Append(WebUtility.HtmlEncode(ad))
            .Append("</dt><dd>").Append(WebUtility.HtmlEncode(deger)).Append("</dd>");
}
