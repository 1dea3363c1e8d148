using System.Reflection;

namespace Renvatix.PrintBridge.App.Hosting;

/// <summary>
/// Ajan ikili sürümü: <c>InformationalVersion</c> değerinin <c>+</c> öncesindeki kısmı.
/// </summary>
public static class AjanSurumu
{
    /// <summary>
    /// Example: "1.4.0+abc" becomes "1.4.0"; with no attribute the value is empty.
    /// </summary>
    public static string Deger { get; } = (Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? string.Empty).Split('+')[0];
}
