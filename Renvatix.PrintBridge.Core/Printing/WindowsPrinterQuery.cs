/*
 * Lists installed printers and their connection state through direct winspool calls. Both paths
 * use two calls: the first EnumPrinters call, with no buffer, only reports the byte size needed.
 * An unmanaged buffer of that size is then allocated, filled by a second call, walked as an array
 * of fixed-size structs, and freed in finally. ListInstalled reads level 4 records for local and
 * connected printers. BaglantiDurumlariAsync reads level 2 records for local printers only, on a
 * thread-pool thread, and maps each Attributes/Status pair through WindowsBaglantiHaritasi.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Renvatix.PrintBridge.Core.Contracts;

namespace Renvatix.PrintBridge.Core.Printing;

/// <summary>
/// IPrinterQuery'nin Windows uygulaması: EnumPrinters / GetDefaultPrinter.
/// WMI yok; winspool.drv doğrudan P/Invoke.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsPrinterQuery : IPrinterQuery
{
    /// <summary>
    /// PRINTER_ENUM_LOCAL and PRINTER_ENUM_CONNECTIONS; ORed together they request local queues as
    /// well as connections to shared printers.
    /// </summary>
    private const int PrinterEnumLocal = 0x0000_0002;
    private const int PrinterEnumConnections = 0x0000_0004;

    public IReadOnlyList<PrinterInfoDTO> ListInstalled()
    {
        // Sizing call: it is expected to fail for lack of a buffer, so its return value is ignored
        // and only cbNeeded is used.
        EnumPrinters(PrinterEnumLocal | PrinterEnumConnections,
                     null, 4, IntPtr.Zero, 0, out var cbNeeded, out _);
        if (cbNeeded <= 0)
            return [];

        var ptr = Marshal.AllocHGlobal(cbNeeded);
        try
        {
            // A failure here is a real error, for example the list growing between the two calls
            // so the buffer is too small. It surfaces as Win32Exception carrying the last error
            // code.
            if (!EnumPrinters(PrinterEnumLocal | PrinterEnumConnections,
                              null, 4, ptr, cbNeeded, out _, out var returned))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "EnumPrinters başarısız.");

            // The default name is fetched once for the whole loop; when it is null, no entry gets
            // flagged.
            var varsayilan = GetDefaultPrinterName();
            var size = Marshal.SizeOf<PrinterInfo4>();
            var list = new List<PrinterInfoDTO>(returned);

            for (var i = 0; i < returned; i++)
            {
                // Records lie back to back at ptr + i * size. On 64-bit the struct is 24 bytes
                // (two pointers plus a padded uint), so i = 2 starts 48 bytes in. Strings are
                // copied out here, before finally frees the buffer they point into.
                var info = Marshal.PtrToStructure<PrinterInfo4>(IntPtr.Add(ptr, i * size));
                list.Add(new PrinterInfoDTO
                {
                    Ad = info.PrinterName,
                    Varsayilan = string.Equals(info.PrinterName, varsayilan, StringComparison.OrdinalIgnoreCase)
                });
            }
            return list;
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>
    /// The token is passed only to Task.Run. It can stop the work from starting but does not
    /// interrupt an enumeration already running.
    /// </summary>
    public Task<IReadOnlyDictionary<string, BaglantiDurumu>> BaglantiDurumlariAsync(CancellationToken ct = default)
        => Task.Run<IReadOnlyDictionary<string, BaglantiDurumu>>(() =>
        {
            // Case-insensitive keys let a queue name be looked up regardless of its casing.
            var durumlar = new Dictionary<string, BaglantiDurumu>(StringComparer.OrdinalIgnoreCase);
            EnumPrinters(PrinterEnumLocal,
                         null, 2, IntPtr.Zero, 0, out var cbNeeded, out _);
            if (cbNeeded <= 0)
                return durumlar;

            var ptr = Marshal.AllocHGlobal(cbNeeded);
            try
            {
                // Unlike ListInstalled, a failed second call returns an empty dictionary instead
                // of throwing.
                if (!EnumPrinters(PrinterEnumLocal,
                                  null, 2, ptr, cbNeeded, out _, out var returned))
                    return durumlar;

                var size = Marshal.SizeOf<PrinterInfo2>();
                for (var i = 0; i < returned; i++)
                {
                    var info = Marshal.PtrToStructure<PrinterInfo2>(IntPtr.Add(ptr, i * size));
                    // Entries with a null or empty name are skipped; a repeated name overwrites
                    // the earlier state.
                    var ad = Marshal.PtrToStringUni(info.pPrinterName);
                    if (!string.IsNullOrEmpty(ad))
                        durumlar[ad] = WindowsBaglantiHaritasi.Esle(info.Attributes, info.Status);
                }
                return durumlar;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }, ct);

    /// <summary>
    /// With a null buffer, GetDefaultPrinter only reports the needed length in characters,
    /// including the terminator. A size of 0 means no default is set or the call failed, so the
    /// result is null.
    /// </summary>
    private static string? GetDefaultPrinterName()
    {
        var size = 0;
        GetDefaultPrinter(null, ref size);
        if (size <= 0)
            return null;

        var sb = new StringBuilder(size);
        return GetDefaultPrinter(sb, ref size) ? sb.ToString() : null;
    }

    // ---- winspool.drv imzaları ---------
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterInfo4
    {
        /// <summary>
        /// Field order must match PRINTER_INFO_4W so that PtrToStructure reads each field at its
        /// correct offset.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string PrinterName;
        [MarshalAs(UnmanagedType.LPWStr)] public string ServerName;
        public uint Attributes;
    }

    // winspool.h PRINTER_INFO_2W — Status yalnız bu düzeyde var
    // (level 4'te yok); 13 işaretçi alanı, ardından sayısal alanlar.
    [StructLayout(LayoutKind.Sequential)]
    private struct PrinterInfo2
    {
        /// <summary>
        /// Order must match PRINTER_INFO_2W exactly. On 64-bit the 13 pointers take 104 bytes, so
        /// Attributes sits at offset 104 and Status at 104 + 5 * 4 = 124.
        /// </summary>
        public IntPtr pServerName;
        public IntPtr pPrinterName;
        public IntPtr pShareName;
        public IntPtr pPortName;
        public IntPtr pDriverName;
        public IntPtr pComment;
        public IntPtr pLocation;
        public IntPtr pDevMode;
        public IntPtr pSepFile;
        public IntPtr pPrintProcessor;
        public IntPtr pDatatype;
        public IntPtr pParameters;
        public IntPtr pSecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint cJobs;
        public uint AveragePPM;
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error return the failure code after a false return.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "EnumPrintersW")]
    private static extern bool EnumPrinters(int flags, string? name, int level, IntPtr pPrinterEnum, int cbBuf, out int pcbNeeded, out int pcReturned);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetDefaultPrinterW")]
    private static extern bool GetDefaultPrinter(StringBuilder? buffer, ref int size);
}
