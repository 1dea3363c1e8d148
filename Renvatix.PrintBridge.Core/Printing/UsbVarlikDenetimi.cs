using System.Text;
using System.Text.RegularExpressions;
using Renvatix.PrintBridge.Core.Contracts;

namespace Renvatix.PrintBridge.Core.Printing;

/// <summary>
/// USB hedefinin fiilî varlığını ioreg IOKit ağacından denetleyen ayrıştırıcı ve
/// karar katmanı. Ayrıştırıcı ve karar saf fonksiyondur.
/// Karar yalnız kimliği çözülmüş (modeli olan) hedefi denetler.
/// </summary>
public static class UsbVarlikDenetimi
{
    /// <summary>Normalleştirilmiş modeli bu uzunluğun altında kalan hedef denetlenmez.</summary>
    public const int EnAzModelUzunlugu = 4;

    /// <summary>
    /// ioreg -p IOUSB ağacındaki "IOUSBHostDevice" aygıtlarını çözer. Aygıt bloğu
    /// "+-o" satırıyla açılır; buradan sonraki "ad" = "değer" biçimli yaprak
    /// özellikleri bloğa aittir.
    /// </summary>
    public static IReadOnlyList<UsbAygit> IoregCoz(string ioreg)
    {
        // Splitting on '\n' alone leaves any '\r' at the line end; the value pattern's trailing
        // \s* absorbs it.
        var satirlar = ioreg.Split('\n');
        var aygitlar = new List<UsbAygit>();
        string? uretici = null, urun = null, seri = null;
        var blokVar = false;

        // Flushes the block being built and resets state, so one device's properties never leak
        // into the next block.
        void Kapat()
        {
            // Ürün adı olmayan blok kaydedilmez; üretici yoksa boş metin yazılır.
            if (blokVar && urun is not null)
                aygitlar.Add(new UsbAygit(uretici ?? string.Empty, urun, seri));
            uretici = urun = seri = null;
            blokVar = false;
        }

        foreach (var ham in satirlar)
        {
            // Every tree node opens with "+-o "; only IOUSBHostDevice nodes start a block, and any
            // other node (hub, interface) closes the current one.
            if (ham.Contains("+-o ", StringComparison.Ordinal))
            {
                Kapat();
                blokVar = ham.Contains("IOUSBHostDevice", StringComparison.Ordinal);
                continue;
            }
            // Leaf lines outside a device block, or under a non-device node, are ignored.
            if (!blokVar)
                continue;

            // Satır başındaki ağaç çizgileri atılır; yalnız yaprak satırlar eşleşir.
            var sade = ham.TrimStart(' ', '|');
            // Nested values such as "{...}" or unquoted numbers fail the pattern and are skipped.
            var eslesme = DegerDeseni.Match(sade);
            if (!eslesme.Success)
                continue;
            var deger = eslesme.Groups["deger"].Value;
            // A repeated property name inside one block overwrites the earlier value.
            switch (eslesme.Groups["ad"].Value)
            {
                case "USB Vendor Name": uretici = deger; break;
                case "USB Product Name": urun = deger; break;
                case "kUSBSerialNumberString": seri = deger; break;
            }
        }

        // The last block has no following "+-o" line, so it is flushed here; empty input yields an
        // empty list.
        Kapat();
        return aygitlar;
    }

    /// <summary>
    /// Fiilî durum kararı: aygıt listesi boşsa ya da hedef modeli çok kısaysa Bilinmiyor;
    /// hedefin modeli hiçbir aygıtın ürün adıyla eşleşmezse (ikisi de normalize) BagliDegil;
    /// hedefin serisi varsa ve eşleşen aygıtların hiçbirinde yoksa Bilinmiyor; aksi halde Bagli.
    /// </summary>
    public static BaglantiDurumu Karar(AygitAdresi.UsbHedefi hedef, IReadOnlyList<UsbAygit> aygitlar)
    {
        // An empty list means nothing could be read, not that the printer is absent, so the result
        // is unknown rather than disconnected.
        if (aygitlar.Count == 0)
            return BaglantiDurumu.Bilinmiyor;

        var model = Normalle(hedef.Model);
        // A short model such as "ZD4" (3 characters after normalising) could match many product
        // names, so no verdict is given.
        if (model.Length < EnAzModelUzunlugu)
            return BaglantiDurumu.Bilinmiyor;

        // Either side may contain the other, e.g. model "zd420" matches product "zebrazd420label".
        var eslesenler = aygitlar.Where(a => ModelEslesir(model, Normalle(a.Urun))).ToList();
        if (eslesenler.Count == 0)
            return BaglantiDurumu.BagliDegil;

        // A serial mismatch gives unknown rather than disconnected, because the same model may be
        // plugged in as another unit.
        if (hedef.Seri is not null &&
            !eslesenler.Any(a => string.Equals(a.Seri, hedef.Seri, StringComparison.OrdinalIgnoreCase)))
            return BaglantiDurumu.Bilinmiyor;

        return BaglantiDurumu.Bagli;
    }

    /// <summary>
    /// The device name must also reach the minimum length, or a short product name would be
    /// contained in almost any model.
    /// </summary>
    private static bool ModelEslesir(string kuyruk, string aygit) =>
        aygit.Length >= EnAzModelUzunlugu &&
        (aygit.Contains(kuyruk, StringComparison.Ordinal) || kuyruk.Contains(aygit, StringComparison.Ordinal));

    // Her iki taraf aynı edimden geçer: küçük harf, yalnız harf/rakam.
    private static string Normalle(string metin)
    {
        // Example: "ZD-420 (USB)" becomes "zd420usb".
        var arabellek = new StringBuilder(metin.Length);
        foreach (var karakter in metin)
            if (char.IsLetterOrDigit(karakter))
                arabellek.Append(char.ToLowerInvariant(karakter));
        return arabellek.ToString();
    }

    // "Özellik = Değer" yaprak satırı; iç içe değer "{" ile başlar ve eşleşmez.
    private static readonly Regex DegerDeseni = new(
        @"^\s*""(?<ad>[^""]+)""\s*=\s*""(?<deger>.*)""\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>ioreg ağacındaki tek bir USB aygıtı.</summary>
    public readonly record struct UsbAygit(string Uretici, string Urun, string? Seri);
}
