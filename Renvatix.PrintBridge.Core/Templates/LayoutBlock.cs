/*
 * Describes an older layout element: a typed block with a value path, a second path, a label or
 * fixed text, alignment, bold and nested children, but no position or size.
 */
namespace Renvatix.PrintBridge.Core.Templates;

/// <summary>Eski düzen şablonları.</summary>
public sealed class LayoutBlock
{
    /// <summary>
    /// Defaults to the first 8 hex characters of a new GUID.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public LayoutBlockType Type { get; set; }
    public string? Path { get; set; }
    public string? RightPath { get; set; }
    public string? Label { get; set; }
    public string? Text { get; set; }
    public string Align { get; set; } = "left";
    public bool Bold { get; set; }
    public List<LayoutBlock> Children { get; set; } = [];
}
