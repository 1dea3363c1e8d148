/*
 * Adds CORS response headers per request, echoing the request's Origin only when the allowlist
 * accepts it. Allowed preflight OPTIONS requests end here with 204 and never reach the rest of the
 * pipeline. Requests from any other origin get no CORS headers and continue unchanged.
 */
using Microsoft.AspNetCore.Http;

namespace Renvatix.PrintBridge.App.Hosting;

/// <summary>
/// İstek başına dinamik CORS: allowlist'te olmayan Origin'e ASLA erişim izni verilmez
/// (statik wildcard yoktur). Allowlist appsettings + user-settings'ten gelir.
/// </summary>
public sealed class DynamicCorsMiddleware
{
    private readonly RequestDelegate _next;
    private readonly OriginAllowlist _allowlist;

    public DynamicCorsMiddleware(RequestDelegate next, OriginAllowlist allowlist)
    {
        _next = next;
        _allowlist = allowlist;
    }

    public async Task Invoke(HttpContext context)
    {
        var origin = context.Request.Headers.Origin.ToString();
        var allowed = _allowlist.IsAllowed(origin);

        if (allowed)
        {
            context.Response.Headers.AccessControlAllowOrigin = origin;
            context.Response.Headers.AccessControlAllowMethods = "GET";
            // Vary: Origin is needed because Allow-Origin differs by requester; without it a cache
            // could hand one site's header to another.
            context.Response.Headers.Vary = "Origin";

            // The private-network grant is added only when the option is on, the request is a
            // preflight and it asks for the grant.
            if (_allowlist.EnablePrivateNetworkAccess && HttpMethods.IsOptions(context.Request.Method)
                && context.Request.Headers["Access-Control-Request-Private-Network"] == "true")
            {
                context.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
            }
        }

        if (HttpMethods.IsOptions(context.Request.Method) && allowed)
        {
            context.Response.StatusCode = StatusCodes.Status204NoContent;
            return;
        }

        await _next(context);
    }
}
