/*
 * Checks the rules that decide whether a listed printer shows as connected, disconnected or
 * unknown. Device URIs are parsed into a network target or a USB target. Network targets are
 * probed by TcpBaglantiKontrol through injected resolve and connect delegates, so no real network
 * is touched. USB targets are matched against devices parsed from ioreg text. Throughout, a
 * doubtful case gives Bilinmiyor rather than BagliDegil.
 */
using System.Net;
using System.Net.Sockets;
using Renvatix.PrintBridge.Core.Contracts;
using Renvatix.PrintBridge.Core.Printing;

namespace Renvatix.PrintBridge.Tests;

/// <summary>The rules behind each listed printer's connection state.</summary>
public sealed class BaglantiKurallariTests
{
    [Fact]
    public void AygitAdresi_URI_bicimleri()
    {
        // A missing port takes the scheme's default, as the cases show: socket 9100, ipps 631, lpd
        // 515; an explicit port such as 8631 is kept and any path is ignored.
        Assert.Equal(new AygitAdresi.AgHedefi("yazici.lan", 9100), AygitAdresi.AgHedefiCoz("socket://yazici.lan"));
        Assert.Equal(new AygitAdresi.AgHedefi("h", 8631), AygitAdresi.AgHedefiCoz("ipp://h:8631/printers/x"));
        Assert.Equal(new AygitAdresi.AgHedefi("h", 631), AygitAdresi.AgHedefiCoz("ipps://h/ipp/print"));
        Assert.Equal(new AygitAdresi.AgHedefi("h", 515), AygitAdresi.AgHedefiCoz("lpd://h/queue"));
        Assert.Equal(new AygitAdresi.AgHedefi("::1", 9100), AygitAdresi.AgHedefiCoz("socket://[::1]"));
        // A URI carrying user credentials gives null, as do the http and usb schemes.
        Assert.Null(AygitAdresi.AgHedefiCoz("socket://kul:sifre@h"));
        Assert.Null(AygitAdresi.AgHedefiCoz("http://h"));
        Assert.Null(AygitAdresi.AgHedefiCoz("usb://Zebra/ZD420"));

        // The authority is the vendor and the first path segment is the model, both
        // percent-decoded; the serial comes from the query, and other query parameters such as
        // interface are dropped.
        Assert.Equal(new AygitAdresi.UsbHedefi("Zebra Technologies", "ZTC ZD420-203dpi", "D4J1"),
            AygitAdresi.UsbHedefiCoz("usb://Zebra%20Technologies/ZTC%20ZD420-203dpi?interface=1&serial=D4J1"));
        // The scheme is matched case-insensitively, a trailing slash is accepted and a missing
        // serial gives null.
        Assert.Equal(new AygitAdresi.UsbHedefi("TSC", "TE200", null), AygitAdresi.UsbHedefiCoz("USB://TSC/TE200/"));
        Assert.Null(AygitAdresi.UsbHedefiCoz("usb://TSC"));
        Assert.Null(AygitAdresi.UsbHedefiCoz("usb:///TE200"));
        Assert.Null(AygitAdresi.UsbHedefiCoz("socket://h"));
    }

    /// <summary>
    /// The fake resolver lists the IPv6 address before the IPv4 one, so the order check below shows
    /// that IPv4 is tried first whatever order the resolver gives.
    /// </summary>
    private static Task<IPAddress[]> Adresler(string host, CancellationToken ct) =>
        Task.FromResult(new[] { IPAddress.Parse("2001:db8::5"), IPAddress.Parse("192.0.2.5") });

    [Fact]
    public async Task TcpBaglantiKontrol_dallari()
    {
        var denenen = new List<string>();
        Task Basarili(string h, int p, CancellationToken ct) { denenen.Add(h); return Task.CompletedTask; }
        Task Reddet(string h, int p, CancellationToken ct) => throw new SocketException((int)SocketError.ConnectionRefused);

        // Loopback and localhost are never probed.
        Assert.Equal(BaglantiDurumu.Bilinmiyor, await TcpBaglantiKontrol.KontrolEtAsync("localhost", 9100, Basarili));
        Assert.Equal(BaglantiDurumu.Bilinmiyor, await TcpBaglantiKontrol.KontrolEtAsync("127.0.0.1", 9100, Basarili));
        // One loopback address among the resolved ones is enough to skip the probe.
        Assert.Equal(BaglantiDurumu.Bilinmiyor, await TcpBaglantiKontrol.KontrolEtAsync("h.lan", 9100, Basarili,
            cozumle: (_, _) => Task.FromResult(new[] { IPAddress.Parse("192.0.2.5"), IPAddress.IPv6Loopback })));
        Assert.Empty(denenen);

        // A name that does not resolve is unknown, not disconnected.
        Assert.Equal(BaglantiDurumu.Bilinmiyor, await TcpBaglantiKontrol.KontrolEtAsync("yok.lan", 9100, Basarili,
            cozumle: (_, _) => throw new SocketException((int)SocketError.HostNotFound)));

        // IPv4 is tried first, and the first connection wins.
        Assert.Equal(BaglantiDurumu.Bagli, await TcpBaglantiKontrol.KontrolEtAsync("h.lan", 9100, Basarili, cozumle: Adresler));
        // Only the IPv4 address was tried, since it connected first.
        Assert.Equal(["192.0.2.5"], denenen);

        Assert.Equal(BaglantiDurumu.BagliDegil, await TcpBaglantiKontrol.KontrolEtAsync("h.lan", 9100, Reddet, cozumle: Adresler));
        // An access-denied socket error gives unknown, while a refused connection gives
        // disconnected.
        Assert.Equal(BaglantiDurumu.Bilinmiyor, await TcpBaglantiKontrol.KontrolEtAsync("192.0.2.5", 9100,
            (_, _, _) => throw new SocketException((int)SocketError.AccessDenied)));

        // The time limit gives disconnected; the caller's own cancellation gives unknown.
        Task Asili(string h, int p, CancellationToken ct) => Task.Delay(Timeout.Infinite, ct);
        Assert.Equal(BaglantiDurumu.BagliDegil, await TcpBaglantiKontrol.KontrolEtAsync("192.0.2.5", 9100, Asili, 50));
        using var iptal = new CancellationTokenSource(50);
        // Here the caller's token fires after 50 ms, long before the limit of 10_000 passed in, so
        // the result is unknown.
        Assert.Equal(BaglantiDurumu.Bilinmiyor, await TcpBaglantiKontrol.KontrolEtAsync("192.0.2.5", 9100, Asili, 10_000, iptal.Token));
    }

    /// <summary>
    /// Sample tree output in ioreg's format: a printer device with vendor, product and serial, a
    /// hub of another class, and a device that has a vendor name but no product name.
    /// </summary>
    private const string Ioreg = """
        +-o Root  <class IORegistryEntry, id 0x100000100, retain 30>
          +-o AppleT8103USBXHCI@01000000  <class AppleT8103USBXHCI, id 0x100000330>
          | +-o ZTC ZD420-203dpi ZPL@01100000  <class IOUSBHostDevice, id 0x100000a10>
          | |   "USB Product Name" = "ZTC ZD420-203dpi ZPL"
          | |   "USB Vendor Name" = "Zebra Technologies"
          | |   "kUSBSerialNumberString" = "D4J1"
          | |   "IOCFPlugInTypes" = {"9dc7b780"="IOUSBFamily.kext/Contents/PlugIns"}
          | +-o Hub@01200000  <class AppleUSB20Hub, id 0x100000a20>
          | |   "USB Product Name" = "Hub"
          | +-o Anonim@01300000  <class IOUSBHostDevice, id 0x100000a30>
          |     "USB Vendor Name" = "X"
        """;

    [Fact]
    public void UsbVarlikDenetimi_ayristirma_ve_karar()
    {
        var aygitlar = UsbVarlikDenetimi.IoregCoz(Ioreg);
        // Only the printer survives parsing; the hub and the nameless device are not returned.
        Assert.Equal([new UsbVarlikDenetimi.UsbAygit("Zebra Technologies", "ZTC ZD420-203dpi ZPL", "D4J1")], aygitlar);

        AygitAdresi.UsbHedefi Hedef(string model, string? seri = null) => new("Zebra", model, seri);
        // Shorter vendor and model names still match the device's longer ones, here Zebra against
        // Zebra Technologies and ZD420-203dpi against ZTC ZD420-203dpi ZPL.
        Assert.Equal(BaglantiDurumu.Bagli, UsbVarlikDenetimi.Karar(Hedef("ZD420-203dpi"), aygitlar));
        Assert.Equal(BaglantiDurumu.Bagli, UsbVarlikDenetimi.Karar(Hedef("ZTC ZD420-203dpi", "d4j1"), aygitlar));
        Assert.Equal(BaglantiDurumu.Bilinmiyor, UsbVarlikDenetimi.Karar(Hedef("ZD420-203dpi", "BASKA"), aygitlar));
        Assert.Equal(BaglantiDurumu.BagliDegil, UsbVarlikDenetimi.Karar(Hedef("TE200"), aygitlar));
        // A model fragment such as ZD4 is not counted as a match, and the result is unknown rather
        // than disconnected.
        Assert.Equal(BaglantiDurumu.Bilinmiyor, UsbVarlikDenetimi.Karar(Hedef("ZD4"), aygitlar));
        Assert.Equal(BaglantiDurumu.Bilinmiyor, UsbVarlikDenetimi.Karar(Hedef("ZD420-203dpi"), []));
    }
}
