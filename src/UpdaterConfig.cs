/*
 * Settings for an update run: manifest location, install folder and an optional launcher path.
 */
namespace EvroNex;

public class UpdaterConfig
{
    public string ManifestUrl { get; set; } = "";
    public string InstallRoot { get; set; } = "";
    public string LauncherExe { get; set; } = "";   // relative to install dir
}
