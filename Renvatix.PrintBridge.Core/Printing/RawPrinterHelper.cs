/*
 * Sends a byte array to a Windows printer queue as one RAW job through the winspool.drv spooler
 * calls, so the bytes reach the printer without driver rendering. SendBytes nests open printer,
 * start document, start page and write, each inside its own try/finally. Whatever fails, the page
 * is ended, the document ended and the printer handle closed in reverse order.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Renvatix.PrintBridge.Core.Printing;

/// <summary>
/// Ham baytları Windows biriktiricisine RAW veri türüyle yazar (winspool.drv P/Invoke).
/// </summary>
[SupportedOSPlatform("windows")]
public static class RawPrinterHelper
{
    /// <summary>
    /// Opens the printer, writes the bytes as one RAW document with one page and closes it. Every
    /// failed call throws Win32Exception; whatever was opened is closed in reverse order.
    /// </summary>
    public static void SendBytes(string printerName, string documentName, byte[] bytes)
    {
        if (!OpenPrinter(printerName, out var yazici, IntPtr.Zero))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "OpenPrinter başarısız: " + printerName);
        try
        {
            // Level 1 document info. The RAW data type hands the bytes on unchanged, and a null
            // output file sends the job to the printer rather than to a file.
            var belge = new DocInfo1 { pDocName = documentName, pOutputFile = null, pDataType = "RAW" };
            // StartDocPrinter returns a job id, with zero meaning failure, unlike the
            // bool-returning calls around it.
            if (StartDocPrinter(yazici, 1, belge) == 0)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "StartDocPrinter başarısız.");
            try
            {
                if (!StartPagePrinter(yazici))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "StartPagePrinter başarısız.");
                try
                {
                    // WritePrinter takes a pointer, so the bytes are copied to unmanaged memory.
                    // The finally frees that buffer even when the write throws.
                    var tampon = Marshal.AllocHGlobal(bytes.Length);
                    try
                    {
                        Marshal.Copy(bytes, 0, tampon, bytes.Length);
                        // A short write is a failure too: the printer would get a cut job.
                        if (!WritePrinter(yazici, tampon, bytes.Length, out var yazilan) || yazilan != bytes.Length)
                            throw new Win32Exception(Marshal.GetLastWin32Error(), "WritePrinter başarısız.");
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(tampon);
                    }
                }
                finally
                {
                    // The results of the End and Close calls are not checked, so cleanup never
                    // throws and never replaces an exception already in flight.
                    EndPagePrinter(yazici);
                }
            }
            finally
            {
                EndDocPrinter(yazici);
            }
        }
        finally
        {
            ClosePrinter(yazici);
        }
    }

    // ---- winspool.drv imzaları ---------
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo1
    {
        /// <summary>
        /// Each field is marshalled as a pointer to a UTF-16 string, the layout the wide
        /// StartDocPrinterW expects.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string? pDocName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pOutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pDataType;
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error read the failing call's error code into the
    /// Win32Exception.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "OpenPrinterW")]
    private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "StartDocPrinterW")]
    private static extern int StartDocPrinter(IntPtr printer, int level, [In] DocInfo1 docInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, IntPtr bytes, int count, out int written);
}
