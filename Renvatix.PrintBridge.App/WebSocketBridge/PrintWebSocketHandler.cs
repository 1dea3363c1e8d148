/*
 * Serves the /ws/print WebSocket. Each connection gets a fresh Guid and runs a receive, dispatch,
 * send loop, one message and one reply at a time, until the client closes, a message passes 1 MiB
 * or the request is aborted. DispatchAsync answers the unsigned nonceAl command directly. Every
 * other known command must carry the protocol version, a well-formed nonce and a valid signature;
 * only then is the nonce consumed for this connection and the payload size-checked and run on the
 * print or calibration service. Each reply echoes the request id beside an AgentResponse.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Renvatix.PrintBridge.Core.Contracts;
using Renvatix.PrintBridge.Core.Errors;
using Renvatix.PrintBridge.Core.Printing;
using Renvatix.PrintBridge.Core.Security;

namespace Renvatix.PrintBridge.App.WebSocketBridge;

public static class PrintWebSocketHandler
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching for payloads and
    /// replies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Tek mesajın üst sınırı.</summary>
    public const int EnCokMesajBayt = 1024 * 1024;

    /// <summary>Emir başına yük üst sınırı: 900 KB.</summary>
    public const int EnCokPayloadBayt = 900 * 1024;

    public static async Task HandleAsync(HttpContext context)
    {
        // Plain HTTP requests to this route get 400 and no body.
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        IServiceProvider servisler = context.RequestServices;
        AjanNonceDeposu nonceler = servisler.GetRequiredService<AjanNonceDeposu>();
        // The connection id is passed to both Al and Tuket, so issuing and consuming nonces are
        // keyed to this socket.
        var baglanti = Guid.NewGuid();
        using var socket = await context.WebSockets.AcceptWebSocketAsync();

        // Messages are handled strictly in sequence: the next one is not read until the previous
        // reply has been sent.
        while (socket.State == WebSocketState.Open && !context.RequestAborted.IsCancellationRequested)
        {
            string? message = await ReceiveTextAsync(socket, context.RequestAborted);
            if (message is null)
            {
                break;
            }
            string answer = await DispatchAsync(servisler, nonceler, baglanti, message, context.RequestAborted);
            await SendTextAsync(socket, answer, context.RequestAborted);
        }
    }

    private static async Task<string> DispatchAsync(
        IServiceProvider servisler,
        AjanNonceDeposu nonceler,
        Guid baglanti,
        string message,
        CancellationToken ct
    )
    {
        // The id starts empty so that failures before it is read, such as invalid JSON, still
        // produce a reply, with an empty id.
        string id = string.Empty;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(message);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return Wrap(id, AgentResponse<object>.Validation("Geçersiz JSON mesajı."));
            }

            // Metin returns empty for missing or non-string fields, so a numeric id comes back as
            // "" and a missing command falls through to "Bilinmeyen komut".
            id = Metin(root, "id");
            string command = Metin(root, "command");

            // nonceAl imzalı değildir.
            if (command == "nonceAl")
            {
                return Wrap(id, NonceAl(nonceler, baglanti));
            }

            if (!AjanProtokolu.ImzaliKomut(command))
            {
                return Wrap(id, AgentResponse<object>.Business("Bilinmeyen komut: " + command));
            }

            // The version must be a JSON integer equal to AjanProtokolu.Surum; a missing field, a
            // string such as "2" or a different number is rejected before any nonce or signature
            // work.
            if (
                !root.TryGetProperty("v", out JsonElement versiyon)
                || !versiyon.TryGetInt32(out int surum)
                || surum != AjanProtokolu.Surum
            )
            {
                return Wrap(id, AgentResponse<object>.Validation("Emir sürümü desteklenmiyor."));
            }

            var emir = new PrintEmriDTO
            {
                V = surum,
                Command = command,
                PayloadJson = Metin(root, "payloadJson"),
                Nonce = Metin(root, "nonce"),
                Signature = Metin(root, "signature"),
            };

            // A malformed nonce is rejected before the signature verifier runs.
            if (!AjanNonceDeposu.BicimGecerli(emir.Nonce))
            {
                return Wrap(id, NonceGecersiz());
            }

            // ValidateV2 returns null on success; otherwise it returns the response to send back.
            AgentResponse<object>? imza = servisler
                .GetRequiredService<IRequestSignatureVerifier>()
                .ValidateV2(emir);
            if (imza is not null)
            {
                return Wrap(id, imza);
            }

            // Önce imza, sonra tüketim: sahte bir emir meşru bekleyen bir nonce'u harcayamaz.
            if (!nonceler.Tuket(baglanti, emir.Nonce))
            {
                return Wrap(id, NonceGecersiz());
            }

            // Size is measured in UTF-8 bytes after the nonce is consumed, so an oversized signed
            // command still spends its nonce. The limit is 921,600 bytes, within the
            // 1,048,576-byte message limit.
            if (Encoding.UTF8.GetByteCount(emir.PayloadJson) > EnCokPayloadBayt)
            {
                return Wrap(id, AgentResponse<object>.Validation("Emir 900 KB'den büyük olamaz."));
            }

            object result = await CalistirAsync(servisler, emir, ct);
            return Wrap(id, result);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only the exception type name is logged, not its message or the payload.
            servisler.GetRequiredService<ILoggerFactory>()
                .CreateLogger(nameof(PrintWebSocketHandler))
                .LogWarning("Emir işlenemedi: {Tur}", ex.GetType().Name);
            // JsonException (from parsing or Yuk) and InvalidOperationException become validation
            // replies; anything else becomes 500 TransportFailure. Cancellation is not caught, so
            // it leaves the loop and ends the connection.
            return Wrap(
                id,
                ex is JsonException or InvalidOperationException
                    ? AgentResponse<object>.Validation("Geçersiz JSON mesajı.")
                    : AgentResponse<object>.Fail(500, "Emir işlenemedi.", PrintBridgeErrorCodes.TransportFailure)
            );
        }
    }

    private static async Task<object> CalistirAsync(
        IServiceProvider servisler,
        PrintEmriDTO emir,
        CancellationToken ct
    )
    {
        var printService = servisler.GetRequiredService<IPrintService>();
        var calibrationService = servisler.GetRequiredService<ICalibrationService>();
        // Any command that passed ImzaliKomut but matches none of the named arms runs
        // TestBaskiAsync.
        return emir.Command switch
        {
            "listPrinters" => await printService.ListPrintersAsync(ct),
            "printDocument" => await printService.PrintDocumentAsync(
                Yuk<PrintDocumentRequestDTO>(emir),
                ct
            ),
            "calibrationSensor" => await calibrationService.SensorAsync(
                Yuk<CalibrationRequestDTO>(emir),
                ct
            ),
            "fontYukle" => await calibrationService.YaziTipiYukleAsync(
                Yuk<YaziTipiYukleDTO>(emir),
                ct
            ),
            _ => await calibrationService.TestBaskiAsync(Yuk<CalibrationRequestDTO>(emir), ct),
        };
    }

    /// <summary>
    /// A payload that deserializes to null, such as the literal null, throws JsonException, which
    /// DispatchAsync turns into a validation reply.
    /// </summary>
    private static T Yuk<T>(PrintEmriDTO emir) =>
        JsonSerializer.Deserialize<T>(emir.PayloadJson, Json)
        ?? throw new JsonException("Boş yük.");

    private static AgentResponse<NonceDTO> NonceAl(AjanNonceDeposu nonceler, Guid baglanti)
    {
        // Al returns null when the pending-nonce limit for the connection is reached, which is
        // reported as 429 NonceSiniri.
        string? nonce = nonceler.Al(baglanti);
        return nonce is null
            ? AgentResponse<NonceDTO>.Fail(429, "Bekleyen emir sınırı doldu, biraz sonra tekrar deneyin.", PrintBridgeErrorCodes.NonceSiniri)
            : AgentResponse<NonceDTO>.Success(
                new NonceDTO { Nonce = nonce, GecerlilikSn = AjanNonceDeposu.GecerlilikSn }
            );
    }

    private static AgentResponse<object> NonceGecersiz() =>
        AgentResponse<object>.Fail(409, "Sayfayı yenileyip tekrar deneyin.", PrintBridgeErrorCodes.NonceGecersiz);

    private static string Metin(JsonElement root, string alan) =>
        root.TryGetProperty(alan, out JsonElement eleman)
        && eleman.ValueKind == JsonValueKind.String
            ? eleman.GetString() ?? string.Empty
            : string.Empty;

    /// <summary>
    /// Produces {"id":...,"result":...}. Because result is typed object, its runtime type is what
    /// gets serialized.
    /// </summary>
    private static string Wrap(string id, object result) =>
        JsonSerializer.Serialize(new { id, result }, Json);

    private static async Task<string?> ReceiveTextAsync(WebSocket socket, CancellationToken ct)
    {
        // Fragments are read into an 8 KB buffer and accumulated until EndOfMessage.
        byte[] buffer = new byte[8192];
        using var ms = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }
            // The check runs before writing: with 1,044,000 bytes buffered and a further 8,192
            // received, the total exceeds 1,048,576, so the socket closes with MessageTooBig and
            // null ends the loop.
            if (ms.Length + result.Count > EnCokMesajBayt)
            {
                await socket.CloseAsync(
                    WebSocketCloseStatus.MessageTooBig,
                    "1 MiB",
                    CancellationToken.None
                );
                return null;
            }
            ms.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);

        // The accumulated bytes are decoded as UTF-8 only once the whole message has arrived, so
        // multi-byte characters split across fragments decode correctly.
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private static async Task SendTextAsync(WebSocket socket, string text, CancellationToken ct)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        // Each reply goes out as a single text frame with EndOfMessage set.
        await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct);
    }
}
