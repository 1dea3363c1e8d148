/*
 * Result payload for print and calibration calls: job id, whether it printed, and an optional
 * message.
 */
namespace Renvatix.PrintBridge.Core.Contracts;

public sealed class PrintResultDTO
{
    /// <summary>
    /// Baskı işi kimliği.
    /// </summary>
    public string IsId { get; set; } = string.Empty;

    public bool Basildi { get; set; }

    public string? Mesaj { get; set; }
}
