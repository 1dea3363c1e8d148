using Renvatix.PrintBridge.Core.Contracts;
using Renvatix.PrintBridge.Core.Profiles;
using Renvatix.PrintBridge.Core.Templates;

namespace Renvatix.PrintBridge.Core.Printing;

/// <summary>
/// Each method returns its errors inside AgentResponse.
/// </summary>
public interface ICalibrationService
{
    Task<AgentResponse<PrintResultDTO>> SensorAsync(CalibrationRequestDTO istek, CancellationToken ct = default);

    Task<AgentResponse<PrintResultDTO>> TestBaskiAsync(CalibrationRequestDTO istek, CancellationToken ct = default);

    Task<AgentResponse<PrintResultDTO>> YaziTipiYukleAsync(YaziTipiYukleDTO istek, CancellationToken ct = default);
}

/// <summary>
/// Şablon + belge verisi → yazıcı komut dilinde bayt dizisi.
/// </summary>
public interface IDocumentRenderer
{
    /// <param name="data">Belge verisi olarak JSON.</param>
    byte[] Render(YaziciKomutDili dil, System.Text.Json.JsonElement data, PrintTemplate sablon);
}
