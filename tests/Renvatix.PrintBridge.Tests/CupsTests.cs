/*
 * Runs real CUPS commands. It makes sure the scheduler is running, adds two temporary raw socket
 * queues (one to a TestYazici listener, one to an unused port) and makes the first one the
 * default. It then checks the program's printer list, its connection state and byte-exact
 * printing. The queues are deleted in finally, so a failed assertion leaves none behind.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Renvatix.PrintBridge.Core.Contracts;
using Renvatix.PrintBridge.Core.Printing;

namespace Renvatix.PrintBridge.Tests;

/// <summary>Installed printers on Linux: real CUPS queues pointing at a loopback printer.</summary>
public sealed class CupsTests
{
    /// <summary>
    /// Returns standard output and standard error together; LC_ALL=C keeps messages in the C
    /// locale, which the "scheduler is running" check depends on.
    /// </summary>
    private static string Calistir(string dosya, params string[] argumanlar)
    {
        var bilgi = new ProcessStartInfo(dosya) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in argumanlar) bilgi.ArgumentList.Add(a);
        bilgi.Environment["LC_ALL"] = "C";
        using var surec = Process.Start(bilgi)!;
        var cikti = surec.StandardOutput.ReadToEnd() + surec.StandardError.ReadToEnd();
        surec.WaitForExit();
        return cikti;
    }

    /// <summary>Starts the CUPS scheduler when it is not running (cupsd daemonises itself).</summary>
    private static void CupsCalisiyor()
    {
        if (Calistir("lpstat", "-r").Contains("scheduler is running")) return;
        Calistir("cupsd");
        // Polls up to 50 times, 100 ms apart, so for about five seconds.
        for (var i = 0; i < 50 && !Calistir("lpstat", "-r").Contains("scheduler is running"); i++) Thread.Sleep(100);
    }

    [Fact]
    public async Task Kuyruklar_listelenir_ve_baytlar_CUPS_ile_degismeden_basilir()
    {
        CupsCalisiyor();
        using var yazici = new TestYazici();
        // A random suffix keeps the names from clashing with queues left by other runs.
        var ad = "pbtest" + Guid.NewGuid().ToString("N")[..8];
        var ikinci = ad + "_bos";
        Calistir("lpadmin", "-p", ad, "-E", "-v", $"socket://127.0.0.1:{yazici.Port}");
        Calistir("lpadmin", "-p", ikinci, "-E", "-v", $"socket://127.0.0.1:{Yardimci.BosPort()}");
        Calistir("lpadmin", "-d", ad);
        try
        {
            await using var app = Yardimci.Kur(Yardimci.Veri(yazicilar: Yardimci.TcpProfili("raf", 9)));
            var servis = app.Services.GetRequiredService<IPrintService>();

            var liste = (await servis.ListPrintersAsync()).Data!;
            Assert.Contains(liste, y => y.Ad == ad && y.Varsayilan);
            Assert.Contains(liste, y => y.Ad == ikinci && !y.Varsayilan);
            // The program's own profile raf is listed alongside the CUPS queues.
            Assert.Contains(liste, y => y.Ad == "raf");
            var durumlar = await app.Services.GetRequiredService<IPrinterQuery>().BaglantiDurumlariAsync();
            // Loopback targets are never reported as connected.
            Assert.Equal(BaglantiDurumu.Bilinmiyor, durumlar[ad]);

            // NUL, 0xFF, a bare newline and UTF-8 Turkish letters would reveal any filtering or
            // conversion by CUPS.
            byte[] baytlar = [0x1B, 0x40, 0x00, 0xFF, (byte)'\n', .. Encoding.UTF8.GetBytes("^XA Şİ ^XZ\r\n")];
            Assert.True((await servis.UretilenBaytlariGonderAsync(ad, baytlar)).Succeeded);
            Assert.Equal(baytlar, (await yazici.BekleAsync(1)).Single());

            (await servis.UretilenBaytlariGonderAsync(ad + "_yok", baytlar)).Hata(400, 12000);
        }
        finally
        {
            Calistir("lpadmin", "-x", ad);
            Calistir("lpadmin", "-x", ikinci);
        }
    }
}
