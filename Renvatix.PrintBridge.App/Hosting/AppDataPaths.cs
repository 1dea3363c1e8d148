namespace Renvatix.PrintBridge.App.Hosting;

/// <summary>
/// Konak (ve tanılama araçları) ayar dosyalarının yerleri.
/// </summary>
public sealed class AppDataPaths
{
    public const string UserSettingsFileName = "user-settings.json";

    public AppDataPaths(string directory)
    {
        Directory = directory;
        // Creates the folder at construction, so callers can write files into Directory without
        // checking it exists.
        System.IO.Directory.CreateDirectory(directory);
    }

    public string Directory { get; }

    public string UserSettingsFile => Path.Combine(Directory, UserSettingsFileName);

    /// <summary>Platforma özgü çalışma dizini: <b>Windows</b>'ta ikili dizini, <b>Linux/macOS</b>'ta kullanıcı LocalApplicationData altı.</summary>
    public static AppDataPaths ForCurrentPlatform()
    {
        // On Windows the settings live beside the binary; elsewhere they go under the per-user
        // folder.
        var dir = OperatingSystem.IsWindows()
            ? AppContext.BaseDirectory
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tapis", "PrintBridge");
        return new AppDataPaths(dir);
    }

    /// <summary>Göreli yol verilirse çalışma dizininden değil bu klasörden çözülür.</summary>
    public string Resolve(string path)
        => Path.IsPathRooted(path) ? path : Path.Combine(Directory, path);
}
