/*
 * Validates print requests and renders each document through a template, optionally calibrated by
 * a printer profile, then sends the bytes to a resolved transport; pre-built bytes can also be
 * sent without rendering. A printer name resolves first to an installed printer and otherwise to a
 * stored profile, which yields either a TCP or a spooler transport. Printer listing merges
 * installed printers with profiles that have no installed match and attaches connection states.
 * Concurrent listings share a single time-bounded connection check held in shared, lock-guarded
 * state.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Renvatix.PrintBridge.Core.Contracts;
using Renvatix.PrintBridge.Core.Errors;
using Renvatix.PrintBridge.Core.Profiles;
using Renvatix.PrintBridge.Core.Templates;

namespace Renvatix.PrintBridge.Core.Printing;

public sealed class PrintService : IPrintService
{
    /// <summary>
    /// Upper bound on copies per document; requests outside 1..10 are rejected before any rendering
    /// or sending.
    /// </summary>
    public const int EnCokKopya = 10;

    /// <summary>Tek seferde basılan belge üst sınırı.</summary>
    public const int EnCokBelge = 200;

    private readonly IPrinterProfileStore _profiles;
    private readonly ITransportFactory _transportFactory;
    private readonly IPrinterQuery _printerQuery;
    private readonly IDocumentRenderer _documentRenderer;
    private readonly ILogger<PrintService> _logger;
    private readonly TimeSpan? _baglantiSiniri;
    private readonly TcpBaglantiKontrol.Baglanici? _tcpBaglan;

    public PrintService(
        IPrinterProfileStore profiles,
        ITransportFactory transportFactory,
        IPrinterQuery printerQuery,
        IDocumentRenderer documentRenderer,
        ILogger<PrintService> logger,
        TimeSpan? baglantiSiniri = null,
        TcpBaglantiKontrol.Baglanici? tcpBaglan = null)
    {
        _profiles = profiles;
        _transportFactory = transportFactory;
        _printerQuery = printerQuery;
        _documentRenderer = documentRenderer;
        _logger = logger;
        _baglantiSiniri = baglantiSiniri;
        _tcpBaglan = tcpBaglan;
    }

    public async Task<AgentResponse<PrintResultDTO>> PrintDocumentAsync(PrintDocumentRequestDTO request, CancellationToken ct = default)
    {
        if (!Enum.IsDefined(request.Dil))
            return AgentResponse<PrintResultDTO>.Validation("Yazıcı dili geçersiz.");
        if (request.Kopya < 1 || request.Kopya > EnCokKopya)
            return AgentResponse<PrintResultDTO>.Validation($"Kopya 1–{EnCokKopya} olmalı.");
        if (request.Belgeler.Count == 0)
            return AgentResponse<PrintResultDTO>.Validation("Belgeler zorunlu.");
        if (request.Belgeler.Count > EnCokBelge)
            return AgentResponse<PrintResultDTO>.Validation($"Tek seferde en çok {EnCokBelge} belge basılabilir.");

        var hataSablon = SablonDogrulayici.Coz(request.Sablon, out var sablon);
        if (hataSablon != null)
            return AgentResponse<PrintResultDTO>.Validation(hataSablon);

        // Calibration runs only when a profile is supplied and applies to this template and
        // language; its range is checked before the template is changed, so a rejected profile
        // leaves the template untouched.
        if (request.Profil != null && PrinterCalibration.Uygulanir(sablon!, request.Dil))
        {
            var hataAralik = request.Profil.AralikHatasi(request.Dil);
            if (hataAralik != null)
                return AgentResponse<PrintResultDTO>.Validation(hataAralik);
            request.Profil.SablonaUygula(sablon!, request.Dil);
        }

        // Resolution comes after all validation, so an invalid request never queries installed
        // printers or profiles.
        if (!TryResolveTransport(request.YaziciAdi, out var transport, out var hedef, out var hataCoz))
            return AgentResponse<PrintResultDTO>.Fail(400, hataCoz, PrintBridgeErrorCodes.PrinterNotFound);
        var isId = Guid.NewGuid().ToString("N");

        try
        {
            var basilan = 0;
            foreach (var belge in request.Belgeler)
            {
                byte[] bytes;
                try { bytes = _documentRenderer.Render(request.Dil, belge, sablon!); }
                catch (Exception ex)
                {
                    // The logged index is 1-based, e.g. failing on the third of five documents
                    // logs 3/5; the two documents before it were already sent and stay sent.
                    _logger.LogError(ex, "Belge render edilemedi (kuyruk {Index}/{Total}).", basilan + 1, request.Belgeler.Count);
                    return AgentResponse<PrintResultDTO>.Fail(500, "Belge render edilemedi.", PrintBridgeErrorCodes.TransportFailure);
                }
                // Paths with no value are logged only, and the document is still sent.
                var degersiz = TemplateDocumentRenderer.DegersizYollar(belge, sablon!);
                if (degersiz.Count > 0)
                    _logger.LogInformation("{Adet} öğe değersiz: {Yollar}", degersiz.Count, string.Join(", ", degersiz));
                // Each copy is a separate send, so 3 documents with Kopya 2 make 6 sends, all in
                // document order.
                for (var i = 0; i < request.Kopya; i++)
                    await transport!.SendAsync(bytes, ct);
                basilan++;
            }
            return AgentResponse<PrintResultDTO>.Success(new PrintResultDTO
            {
                Basildi = true,
                IsId = isId,
                Mesaj = $"{basilan} belge × {request.Kopya} kopya gönderildi ({hedef}).",
            });
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Kuyruk basımı başarısız: {Hedef} {IsId}", hedef, isId);
            return AgentResponse<PrintResultDTO>.Fail(500, "Yazıcıya gönderilemedi: " + hedef, PrintBridgeErrorCodes.TransportFailure);
        }
    }

    /// <summary>Kurulu yazıcı adına veya HTTP profiline yolla — e-Arşiv (GIB) zarfı gibi önceden
    /// üretilmiş baytları gönderir. Şablon render'a sokulmaz; baytlara dokunulmaz.</summary>
    public async Task<AgentResponse<PrintResultDTO>> UretilenBaytlariGonderAsync(string yaziciAdi, byte[] baytlar, CancellationToken ct = default)
    {
        if (!TryResolveTransport(yaziciAdi, out var transport, out var hedef, out var hata))
            return AgentResponse<PrintResultDTO>.Fail(400, hata, PrintBridgeErrorCodes.PrinterNotFound);
        var isId = Guid.NewGuid().ToString("N");
        // The bytes go out as a single send with no copy count; any failure other than
        // cancellation becomes a 500 response naming the target.
        try
        {
            await transport!.SendAsync(baytlar, ct);
            return AgentResponse<PrintResultDTO>.Success(new PrintResultDTO
            {
                Basildi = true,
                IsId = isId,
                Mesaj = "Gönderildi (" + hedef + ").",
            });
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Basım başarısız: {Hedef} {IsId}", hedef, isId);
            return AgentResponse<PrintResultDTO>.Fail(500, "Yazıcıya gönderilemedi: " + hedef, PrintBridgeErrorCodes.TransportFailure);
        }
    }

    public async Task<AgentResponse<List<PrinterInfoDTO>>> ListPrintersAsync(CancellationToken ct = default)
    {
        try
        {
            var installed = _printerQuery.ListInstalled().ToList();
            // A profile whose Kod matches an installed printer name, ignoring case, is left out so
            // that printer is listed only once, as installed.
            var tcpAdaylari = _profiles.All()
                .Where(p => !installed.Any(k => string.Equals(k.Ad, p.Kod, StringComparison.OrdinalIgnoreCase)))
                .ToList();

            // States come from the shared check; a name with no entry gets the default state.
            var durumlar = await BaglantiDurumlariniAlAsync(tcpAdaylari, ct);
            // The installed DTOs are updated in place before being added to the result.
            foreach (var k in installed)
                k.BaglantiDurumu = durumlar.GetValueOrDefault(k.Ad);

            var profiller = tcpAdaylari.Select(p => new PrinterInfoDTO
            {
                Ad = p.Kod,
                BaglantiDurumu = durumlar.GetValueOrDefault(p.Kod),
            });
            var tum = new List<PrinterInfoDTO>();
            tum.AddRange(installed);
            tum.AddRange(profiller);
            return AgentResponse<List<PrinterInfoDTO>>.Success(tum);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Yazıcı listesi alınamadı.");
            return AgentResponse<List<PrinterInfoDTO>>.Fail(500, "Yazıcı listesi alınamadı.", PrintBridgeErrorCodes.TransportFailure);
        }
    }

    /// <summary>
    /// Bekleyen isteği istediğin kadar çağır — hepsi AYNI devam eden denetimin
    /// sonucunu alır; her adet kendi denetimini açmak ve dakikalarca beklemekti,
    /// Ajan açılışı duyuruyor diye 10-20 araç dizisi açılıyordu.
    /// </summary>
    private readonly object _kilit = new();
    private Task<IReadOnlyDictionary<string, BaglantiDurumu>>? _devamEden;

    /// <summary>
    /// Used when no connection limit is passed to the constructor.
    /// </summary>
    public static readonly TimeSpan VarsayilanBaglantiSiniri = TimeSpan.FromSeconds(4);

    private Task<IReadOnlyDictionary<string, BaglantiDurumu>> BaglantiDurumlariniAlAsync(
        List<PrinterProfile> tcpAdaylari, CancellationToken ct)
    {
        lock (_kilit)
        {
            // A completed check, whether it succeeded or faulted, is replaced by a new one; a
            // running one is reused, so later callers get results built from the first caller's
            // candidate list.
            if (_devamEden is null || _devamEden.IsCompleted)
                _devamEden = BaglantiDurumlariniHesaplaAsync(tcpAdaylari);
            // WaitAsync lets each caller stop waiting on its own token without cancelling the
            // shared check, which is never given a caller's token.
            return _devamEden.WaitAsync(ct);
        }
    }

    private async Task<IReadOnlyDictionary<string, BaglantiDurumu>> BaglantiDurumlariniHesaplaAsync(
        List<PrinterProfile> tcpAdaylari)
    {
        var bos = new Dictionary<string, BaglantiDurumu>(StringComparer.OrdinalIgnoreCase);
        var sinir = _baglantiSiniri ?? VarsayilanBaglantiSiniri;

        // The token source cancels itself after the limit, and both the OS query and the TCP
        // probes observe its token.
        using var iptal = new CancellationTokenSource(sinir);
        // Task.Run keeps any synchronous part of the OS query or probes from running on the caller
        // before the time race below starts.
        var denetim = Task.Run(async () =>
        {
            var sonuc = new Dictionary<string, BaglantiDurumu>(StringComparer.OrdinalIgnoreCase);

            var windowsDurumlari = _printerQuery.BaglantiDurumlariAsync(iptal.Token);

            // Only TCP profiles with a target and a port in 1..65535 are probed, and at most the
            // first 16 of them.
            var tcpHedefleri = tcpAdaylari
                .Where(p => p.Baglanti == PrinterConnectionType.Tcp && !string.IsNullOrWhiteSpace(p.Hedef)
                         && p.Port is >= 1 and <= 65535)
                .Take(16)
                .ToList();

            var tcpGorevleri = tcpHedefleri
                .Select(async p =>
                {
                    var d = await TcpBaglantiKontrol.KontrolEtAsync(p.Hedef, p.Port, _tcpBaglan, TcpBaglantiKontrol.ZamanAsimiMs, iptal.Token);
                    return (p.Kod, Durum: d);
                })
                .ToList();

            try
            {
                // OS results are written first, so a TCP probe result for the same name, compared
                // case-insensitively, overwrites it.
                foreach (var (ad, durum) in await windowsDurumlari)
                    sonuc[ad] = durum;
            }
            catch (Exception ex)
            {
                // A failed OS query leaves only TCP results rather than failing the whole check.
                _logger.LogDebug("İşletim sistemi bağlantı sorgusu başarısız: {Tur}", ex.GetType().Name);
            }

            foreach (var (ad, durum) in await Task.WhenAll(tcpGorevleri))
                sonuc[ad] = durum;

            return sonuc;
        });

        try
        {
            // The delay is a second limit beside the token, so the listing returns on time even if
            // the work ignores cancellation.
            var gelen = await Task.WhenAny(denetim, Task.Delay(sinir));
            if (gelen == denetim)
                return await denetim;
        }
        catch (Exception ex)
        {
            _logger.LogDebug("Bağlantı denetimi tamamlanamadı: {Tur}", ex.GetType().Name);
            // Reached when the check itself faults; the listing then shows no connection states.
            return bos;
        }

        // On timeout the work is cancelled and an empty result is returned.
        await iptal.CancelAsync();
        // Reading Exception on a faulted task marks the fault as observed, so the abandoned task
        // raises no unobserved-exception event.
        _ = denetim.ContinueWith(unobserved => unobserved.Exception, TaskContinuationOptions.OnlyOnFaulted);
        return bos;
    }

    private bool TryResolveTransport(string yaziciAdi, out IPrinterTransport? transport, out string hedef, out string? hata)
    {
        transport = null;
        hedef = string.Empty;
        hata = null;
        if (string.IsNullOrWhiteSpace(yaziciAdi))
        {
            hata = "Yazıcı adı zorunlu.";
            return false;
        }

        // Installed names are matched exactly and case-sensitively, and they take priority over a
        // profile with the same name.
        if (_printerQuery.ListInstalled().Any(y => y.Ad == yaziciAdi))
        {
            hedef = yaziciAdi;
            transport = _transportFactory.CreateSpooler(yaziciAdi);
            return true;
        }

        var profile = _profiles.Get(yaziciAdi);
        if (profile == null)
        {
            hata = "Bu bilgisayarda '" + yaziciAdi + "' yazıcısı yok.";
            return false;
        }

        // A TCP target is shown as host:port; any other connection type treats the profile's Hedef
        // as a spooler printer name.
        if (profile.Baglanti == PrinterConnectionType.Tcp)
        {
            hedef = $"{profile.Hedef}:{profile.Port}";
            transport = _transportFactory.CreateTcp(profile.Hedef, profile.Port);
        }
        else
        {
            hedef = profile.Hedef;
            transport = _transportFactory.CreateSpooler(profile.Hedef);
        }

        return true;
    }
}
