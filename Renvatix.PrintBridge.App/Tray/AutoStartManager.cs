/*
 * Keeps the start-at-login choice as a value under the current user's Run registry key; the
 * value's mere presence counts as enabled. Enable writes the quoted executable path plus Program's
 * background switch, so a login start skips the status page. Disable removes the value and
 * tolerates its absence.
 */
using Microsoft.Win32;

namespace Renvatix.PrintBridge.App.Tray;

/// <summary>"Bilgisayar açılınca başlat" seçeneğinin kalıcı yeri: HKCU Run kaydı.</summary>
public static class AutoStartManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "PrintBridge";

    public static bool IsEnabled()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
        return key?.GetValue(ValueName) is not null;
    }

    public static void Enable()
    {
        string? exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe))
        {
            return;
        }
        using RegistryKey key =
            Registry.CurrentUser.OpenSubKey(RunKey, writable: true)
            ?? Registry.CurrentUser.CreateSubKey(RunKey);
        key.SetValue(ValueName, $"\"{exe}\" {Program.BackgroundArgument}");
    }

    public static void Disable()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        key?.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
