/*
 * Runs calibration jobs. Each request is checked by Denetle. Its bytes come from
 * CalibrationCommandBuilder, passing through the document renderer for test prints. The bytes are
 * then handed to the print service, which resolves the printer by name. A failed check returns a
 * Validation response and sends nothing. The font download sends several jobs in sequence.
 */
using System.Text.Json;
using Renvatix.PrintBridge.Core.Contracts;
using Renvatix.PrintBridge.Core.Templates;

namespace Renvatix.PrintBridge.Core.Printing;

/// <summary>
/// Kalibrasyon komutları: boşluk sensörü, test baskıları ve yazı tipi indirme. Baytlar
/// <see cref="IPrintService.UretilenBaytlariGonderAsync"/> ile baskıdaki gibi çözülen yazıcıya gider.
/// </summary>
public sealed class CalibrationService : ICalibrationService
{
    /// <summary>Test etiketleri belge verisi okumaz; boş nesneyle render edilir.</summary>
    private static readonly JsonElement BosBelge = JsonDocument.Parse("{}").RootElement;

    private readonly IPrintService _printService;
    private readonly IDocumentRenderer _renderer;

    public CalibrationService(IPrintService printService, IDocumentRenderer renderer)
    {
        _printService = printService;
        _renderer = renderer;
    }

    public Task<AgentResponse<PrintResultDTO>> SensorAsync(CalibrationRequestDTO istek, CancellationToken ct = default)
    {
        // The check runs first, so Profil is known to be non-null below, where the ! operator
        // relies on it.
        var hata = Denetle(istek);
        if (hata != null)
            return Task.FromResult(AgentResponse<PrintResultDTO>.Validation(hata));
        return _printService.UretilenBaytlariGonderAsync(
            istek.YaziciAdi ?? string.Empty, CalibrationCommandBuilder.SensorKomutu(istek.Profil!), ct);
    }

    public Task<AgentResponse<PrintResultDTO>> TestBaskiAsync(CalibrationRequestDTO istek, CancellationToken ct = default)
    {
        var hata = Denetle(istek);
        if (hata != null)
            return Task.FromResult(AgentResponse<PrintResultDTO>.Validation(hata));

        // A null printer name is passed on as an empty string; resolving it is left to the print
        // service.
        var yazici = istek.YaziciAdi ?? string.Empty;
        // ESC/POS always gets the paper test, whatever Tur is. For label languages, Kontrol picks
        // the check label and any other Tur picks the ruler label.
        PrintTemplate sablon = istek.Dil == YaziciKomutDili.EscPos
            ? CalibrationCommandBuilder.KagitTesti(istek.Profil!, yazici)
            : istek.Tur == TestBaskiTuru.Kontrol
                ? CalibrationCommandBuilder.KontrolEtiketi(istek.Profil!, yazici)
                : CalibrationCommandBuilder.CetvelEtiketi(istek.Profil!, yazici);
        // Rendered against the empty document, so no path in the test template finds data.
        return _printService.UretilenBaytlariGonderAsync(yazici, _renderer.Render(istek.Dil, BosBelge, sablon), ct);
    }

    public async Task<AgentResponse<PrintResultDTO>> YaziTipiYukleAsync(YaziTipiYukleDTO istek, CancellationToken ct = default)
    {
        // Holds the latest job's response; when every job succeeds, the last job's response is the
        // answer.
        AgentResponse<PrintResultDTO>? sonuc = null;
        // Jobs go out in order; the first failure stops the rest and is the answer.
        foreach (var yaziTipiIsi in CalibrationCommandBuilder.YaziTipiIsleri())
        {
            sonuc = await _printService.UretilenBaytlariGonderAsync(istek.YaziciAdi ?? string.Empty, yaziTipiIsi, ct);
            if (!sonuc.Succeeded)
                return sonuc;
        }
        return sonuc!;
    }

    /// <summary>
    /// Returns null when the request may be sent, otherwise the message to return. Checks run in
    /// order: an undefined language value, then a missing profile, then the profile's own range
    /// error for that language.
    /// </summary>
    private static string? Denetle(CalibrationRequestDTO istek)
    {
        if (!Enum.IsDefined(istek.Dil))
            return "Yazıcı dili geçersiz.";
        if (istek.Profil == null)
            return "Kalibrasyon profili zorunlu.";
        return istek.Profil.AralikHatasi(istek.Dil);
    }
}
