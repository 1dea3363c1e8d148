/*
 * Calibration operations: sensor and test print take a CalibrationRequestDTO, font loading takes a
 * YaziTipiYukleDTO. Each returns a PrintResultDTO wrapped in an AgentResponse and accepts an
 * optional cancellation token.
 */
using Renvatix.PrintBridge.Core.Contracts;

namespace Renvatix.PrintBridge.Core.Printing;

public interface ICalibrationService
{
    Task<AgentResponse<PrintResultDTO>> SensorAsync(CalibrationRequestDTO istek, CancellationToken ct = default);

    Task<AgentResponse<PrintResultDTO>> TestBaskiAsync(CalibrationRequestDTO istek, CancellationToken ct = default);

    Task<AgentResponse<PrintResultDTO>> YaziTipiYukleAsync(YaziTipiYukleDTO istek, CancellationToken ct = default);
}
