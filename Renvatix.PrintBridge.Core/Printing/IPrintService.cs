/*
 * Defines the print service contract: printing a document request, sending caller-supplied bytes
 * to a named printer, and listing printers, each returning an AgentResponse asynchronously.
 */
using Renvatix.PrintBridge.Core.Contracts;

namespace Renvatix.PrintBridge.Core.Printing;

public enum TestBaskiTuru
{
    Cetvel,
    Kontrol
}

public interface IPrintService
{
    Task<AgentResponse<PrintResultDTO>> PrintDocumentAsync(PrintDocumentRequestDTO request, CancellationToken ct = default);
    Task<AgentResponse<PrintResultDTO>> UretilenBaytlariGonderAsync(string yaziciAdi, byte[] baytlar, CancellationToken ct = default);
    Task<AgentResponse<List<PrinterInfoDTO>>> ListPrintersAsync(CancellationToken ct = default);
}
