/*
 * Supplies the installer's settings by reading an optional installer.config.json next to the
 * executable, and falls back to the built-in defaults below.
 */
using System.IO;
using System.Text.Json;

namespace EvroNex;

public class InstallerConfig
{
    public string ManifestUrl     { get; set; } = "https://s2.gameserver.example/manifest.json";
    public string DefaultInstallDir { get; set; } = @"C:\Games\BriroNia";
    public string RealmlistAddress { get; set; } = "logon.gameserver.example";
    public string LauncherExe     { get; set; } = "";             // relative to install dir
    public string UpdaterUrl   { get; set; } = "https://s2.gameserver.example/BriroNia-Updater.exe";  // downloaded into the install dir
    public string ShortcutName    { get; set; } = "BriroNia";
    public bool WriteRealmlist { get; set; }

    /// <summary>
    /// Property names match case-insensitively, so camelCase keys work, and any property the file
    /// leaves out keeps its initializer value. A missing file, a read or parse error, or a JSON
    /// null all return a fresh default instance, so callers always get a usable object.
    /// </summary>
    public static InstallerConfig Load()
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "installer.config.json");
            if (File.Exists(path))
            {
                var c = JsonSerializer.Deserialize<InstallerConfig>(File.ReadAllText(path),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (c != null) return c;
            }
        }
        catch { }
        return new InstallerConfig();
    }
}
