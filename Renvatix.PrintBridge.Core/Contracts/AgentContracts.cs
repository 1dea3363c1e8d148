/*
 * Defines the JSON envelope used for agent replies, plus factory methods that fill it the same way
 * each time. Success sets 200, succeeded true and no error. Fail and its two 400 shortcuts leave
 * data unset and carry a single message in error.details along with a numeric code.
 */
using System.Text.Json.Serialization;
using Renvatix.PrintBridge.Core.Errors;

namespace Renvatix.PrintBridge.Core.Contracts;

/// <summary>
/// Ajan yanıt zarfı: data, statusCode, succeeded ve yalnız hata durumunda error.
/// </summary>
public sealed record AgentResponse<T>
{
    [JsonPropertyName("data")]
    public T? Data { get; init; }

    /// <remarks>Başarılı yanıt 200 taşır; hata yanıtı çağıranın verdiği kodu taşır.</remarks>
    [JsonPropertyName("statusCode")]
    public int StatusCode { get; init; }

    [JsonPropertyName("succeeded")]
    [JsonInclude]
    public bool Succeeded { get; init; }

    /// <remarks>Başarılı yanıtta "error" anahtarı yazılmaz.</remarks>
    [JsonPropertyName("error")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AgentError? Error { get; init; }

    public static AgentResponse<T> Success(T data) =>
        new() { Data = data, StatusCode = 200, Succeeded = true };

    /// <summary>
    /// Data stays default(T) here. The Details = { error } form calls Add on the list Details
    /// already holds, so it depends on that field initializer.
    /// </summary>
    public static AgentResponse<T> Fail(int statusCode, string error, int errorCode) => new()
    {
        StatusCode = statusCode,
        Succeeded = false,
        Error = new AgentError { ErrorCode = errorCode, Details = { error } }
    };

    /// <summary>
    /// Validation and Business differ only in the error code they attach: 10009 versus 10020.
    /// </summary>
    public static AgentResponse<T> Validation(string message) => Fail(400, message, PrintBridgeErrorCodes.ValidationError);

    public static AgentResponse<T> Business(string message) =>
        Fail(400, message, PrintBridgeErrorCodes.BusinessRule);
}

public sealed class AgentError
{
    [JsonPropertyName("errorcode")]
    public int ErrorCode { get; set; }

    [JsonPropertyName("details")]
    public List<string> Details { get; set; } = [];
}
