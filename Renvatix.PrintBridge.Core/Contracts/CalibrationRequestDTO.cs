/*
 * Request body for calibration: target printer, command language, optional profile and test-print
 * kind. Both SensorAsync and TestBaskiAsync take it.
 */
using Renvatix.PrintBridge.Core.Printing;
using Renvatix.PrintBridge.Core.Profiles;

namespace Renvatix.PrintBridge.Core.Contracts;

public sealed class CalibrationRequestDTO
{
    public string? YaziciAdi { get; set; }

    public YaziciKomutDili Dil { get; set; }

    public PrinterCalibration? Profil { get; set; }

    /// <summary>Test baskısı türü.</summary>
    public TestBaskiTuru Tur { get; set; }
}
