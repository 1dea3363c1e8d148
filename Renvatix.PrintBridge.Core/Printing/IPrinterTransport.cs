namespace Renvatix.PrintBridge.Core.Printing;

/// <summary>
/// Ham payload'u fiziksel baskiya ileten transport soyutlamasi.
/// </summary>
public interface IPrinterTransport
{
    /// <summary>Ham baytlari basim hedefine gonderir.</summary>
    Task SendAsync(byte[] rawData, CancellationToken ct = default);
}
