using System.Text.Json;
using Renvatix.PrintBridge.Core.Profiles;

namespace Renvatix.PrintBridge.Core.Contracts;

public sealed class PrintDocumentRequestDTO
{
    public string? YaziciAdi { get; set; }

    /// <summary>Çıktı komut dili.</summary>
    public YaziciKomutDili Dil { get; set; }

    /// <summary>
    /// Şablon — IDocumentRenderer kendi sözleşmesini okur.
    /// </summary>
    public JsonElement Sablon { get; set; }

    /// <summary>
    /// One element per document to print.
    /// </summary>
    public List<JsonElement> Belgeler { get; set; } = [];

    public PrinterCalibration? Profil { get; set; }

    /// <summary>
    /// Kopya sayısı; varsayılan 1.
    /// </summary>
    public int Kopya { get; set; } = 1;
}
