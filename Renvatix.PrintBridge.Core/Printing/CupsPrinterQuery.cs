using System.ComponentModel;
using System.Diagnostics;
using Renvatix.PrintBridge.Core.Contracts;

namespace Renvatix.PrintBridge.Core.Printing;

/// <summary>
/// IPrinterQuery'nin macOS/Linux uygulaması: CUPS kuyrukları <c>lpstat</c> ile okunur.
/// Çıktı dilden bağımsız olsun diye komutlar <c>LC_ALL=C</c> ile çalışır.
/// </summary>
public sealed class CupsPrinterQuery : IPrinterQuery
{
    private const string PrinterOneki = "printer ";
    private const string VarsayilanOneki = "system default destination: ";
    private const string AygitOneki = "device for ";

    public IReadOnlyList<PrinterInfoDTO> ListInstalled()
    {
        // With no queues lpstat prints "No destinations added." and exits 1; a missing lpstat or a
        // stopped scheduler also leaves the list empty, so TCP profiles can still print.
        var (_, cikti, _) = CalistirAsync("lpstat", ["-d", "-p"]).GetAwaiter().GetResult();
        var satirlar = cikti.Split('\n', StringSplitOptions.TrimEntries);
        var varsayilan = satirlar.FirstOrDefault(s => s.StartsWith(VarsayilanOneki, StringComparison.Ordinal))?[VarsayilanOneki.Length..];

        // "printer NAME is idle.  enabled since …": the name is the second word.
        return satirlar
            .Where(s => s.StartsWith(PrinterOneki, StringComparison.Ordinal))
            .Select(s => s[PrinterOneki.Length..].Split(' ')[0])
            .Where(ad => ad.Length > 0)
            .Select(ad => new PrinterInfoDTO
            {
                Ad = ad,
                Varsayilan = string.Equals(ad, varsayilan, StringComparison.OrdinalIgnoreCase)
            })
            .ToList();
    }

    /// <summary>
    /// Network queues are probed over TCP; USB queues are looked up in the IOKit tree on macOS
    /// only. Any other queue is left out of the dictionary, which reads as Bilinmiyor.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, BaglantiDurumu>> BaglantiDurumlariAsync(CancellationToken ct = default)
    {
        var durumlar = new Dictionary<string, BaglantiDurumu>(StringComparer.OrdinalIgnoreCase);
        var (_, cikti, _) = await CalistirAsync("lpstat", ["-v"], ct: ct);

        // "device for NAME: URI"
        var aygitlar = cikti.Split('\n', StringSplitOptions.TrimEntries)
            .Where(s => s.StartsWith(AygitOneki, StringComparison.Ordinal))
            .Select(s => s[AygitOneki.Length..].Split(": ", 2))
            .Where(p => p.Length == 2)
            .Select(p => (Ad: p[0], Uri: p[1]))
            .ToList();

        var aglar = aygitlar
            .Select(a => (a.Ad, Hedef: AygitAdresi.AgHedefiCoz(a.Uri)))
            .Where(a => a.Hedef is not null)
            .Select(async a => (a.Ad, Durum: await TcpBaglantiKontrol.KontrolEtAsync(a.Hedef!.Value.Host, a.Hedef.Value.Port, ct: ct)))
            .ToList();

        var usblar = aygitlar
            .Select(a => (a.Ad, Hedef: AygitAdresi.UsbHedefiCoz(a.Uri)))
            .Where(a => a.Hedef is not null)
            .ToList();
        if (usblar.Count > 0 && OperatingSystem.IsMacOS())
        {
            var (_, ioreg, _) = await CalistirAsync("ioreg", ["-p", "IOUSB", "-l", "-w0"], ct: ct);
            var takili = UsbVarlikDenetimi.IoregCoz(ioreg);
            foreach (var (ad, hedef) in usblar)
                durumlar[ad] = UsbVarlikDenetimi.Karar(hedef!.Value, takili);
        }

        foreach (var (ad, durum) in await Task.WhenAll(aglar))
            durumlar[ad] = durum;
        return durumlar;
    }

    /// <summary>
    /// Runs a CUPS tool with LC_ALL=C and returns its exit code and output. A tool that cannot be
    /// started answers as a failed run (exit code -1) instead of throwing.
    /// </summary>
    internal static async Task<(int Kod, string Cikti, string Hata)> CalistirAsync(
        string dosya, IEnumerable<string> argumanlar, byte[]? girdi = null, CancellationToken ct = default)
    {
        var bilgi = new ProcessStartInfo(dosya)
        {
            UseShellExecute = false,
            RedirectStandardInput = girdi is not null,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arguman in argumanlar)
            bilgi.ArgumentList.Add(arguman);
        bilgi.Environment["LC_ALL"] = "C";

        Process surec;
        try { surec = Process.Start(bilgi)!; }
        catch (Win32Exception ex) { return (-1, string.Empty, ex.Message); }

        using (surec)
        {
            var cikti = surec.StandardOutput.ReadToEndAsync(ct);
            var hata = surec.StandardError.ReadToEndAsync(ct);
            try
            {
                if (girdi is not null)
                {
                    await surec.StandardInput.BaseStream.WriteAsync(girdi, ct);
                    surec.StandardInput.Close();
                }
                await surec.WaitForExitAsync(ct);
            }
            catch (OperationCanceledException)
            {
                surec.Kill(entireProcessTree: true);
                throw;
            }
            return (surec.ExitCode, await cikti, await hata);
        }
    }
}
