using Renvatix.PrintBridge.Core.Contracts;
using Renvatix.PrintBridge.Core.Templates;

namespace Renvatix.PrintBridge.Core.Printing;

/// <summary>
/// Şablon + belge verisi → yazıcı komut dilinde bayt dizisi.
/// </summary>
public interface IDocumentRenderer
{
    /// <param name="data">Belge verisi olarak JSON.</param>
    byte[] Render(YaziciKomutDili dil, System.Text.Json.JsonElement data, PrintTemplate sablon);
}
