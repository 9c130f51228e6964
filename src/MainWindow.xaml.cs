/*
 * Runs a one-window installer. It previews the download size from the manifest and lets the user
 * pick a folder. It then hands the install to UpdateEngine.RunAsync and routes progress back into
 * the UI. Afterwards it can write realmlist.wtf files, downloads a separate updater into the
 * folder, and points the desktop and Start-menu shortcuts at the updater or at the resolved
 * launcher. _root and _manifest are set during the install and read again by PlayBtn_Click. A
 * "--auto <dir>" argument skips the setup panel and installs straight away.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;

namespace EvroNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// A single static client is shared by the manifest fetch and the updater download, with a
    /// 60-minute timeout instead of the default.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(60) };

    readonly UpdateEngine _engine = new();
    readonly InstallerConfig _cfg = InstallerConfig.Load();
    /// <summary>
    /// Holds the manifest from the last successful RunAsync and stays null until then; in that case
    /// PlayBtn_Click resolves against an empty Manifest.
    /// </summary>
    Manifest? _manifest;
    /// <summary>
    /// Set by the auto path or by InstallBtn_Click before InstallAsync runs, and reused by
    /// PlayBtn_Click and the retry path.
    /// </summary>
    string _root = "";

    public MainWindow()
    {
        InitializeComponent();
        PathBox.Text = _cfg.DefaultInstallDir;

        // "--auto <dir>": sin clics; instala directamente en esa carpeta.
        string[] args = Environment.GetCommandLineArgs();
        // The folder is the argument right after "--auto", matched case-insensitively. For
        // example, "setup.exe --AUTO D:\Games" gives D:\Games, while a trailing "--auto" with
        // nothing after it leaves autoDir null and shows the normal UI.
        int ai = Array.FindIndex(args, a => a.Equals("--auto", StringComparison.OrdinalIgnoreCase));
        string? autoDir = ai >= 0 && ai + 1 < args.Length ? args[ai + 1] : null;

        // The work is deferred to Loaded so the window is on screen before the install or the size
        // preview starts.
        Loaded += async (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(autoDir))
            {
                _root = autoDir;
                PathBox.Text = autoDir;
                // If the folder can't be created, the auto install stops with an error box and the
                // setup panel stays visible.
                try { Directory.CreateDirectory(_root); }
                catch (Exception ex)
                {
                    MessageBox.Show($"No se pudo crear la carpeta:\n{ex.Message}", "BriroNia", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                SetupPanel.Visibility = Visibility.Collapsed;
                ProgressPanel.Visibility = Visibility.Visible;
                await InstallAsync();
            }
            else
            {
                // Without --auto, only the size hint is fetched, and installing waits for the
                // button.
                await PreviewSizeAsync();
            }
        };
    }

    void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Adds up the Size of every manifest file before formatting. For example, files of 100, 200
    /// and 300 bytes pass 600 to FormatBytes. Any fetch or parse failure just clears the hint.
    /// </summary>
    async Task PreviewSizeAsync()
    {
        try
        {
            var m = await FetchManifestAsync();
            long total = 0;
            foreach (var f in m.Files) total += f.Size;
            SizeHint.Text = $"Descarga aprox.: {UpdateEngine.FormatBytes(total)}  ·  versión {m.Version}";
        }
        catch { SizeHint.Text = ""; }
    }

    // "Examinar…" con selector de carpeta moderno (Common Item Dialog)
    void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Elige la carpeta de instalación" };
        try
        {
            // An exception while checking the typed path is ignored, and the dialog then opens at
            // its default location.
            if (Directory.Exists(PathBox.Text)) dlg.InitialDirectory = PathBox.Text;
        }
        catch { }

        if (dlg.ShowDialog() == true)
        {
            string chosen = dlg.FolderName;
            // Si elige una carpeta cualquiera, instala/actualiza en una subcarpeta BriroNia dentro
            if (!chosen.TrimEnd('\\').EndsWith("BriroNia", StringComparison.OrdinalIgnoreCase))
                chosen = Path.Combine(chosen, "BriroNia");
            PathBox.Text = chosen;
        }
    }

    async void InstallBtn_Click(object sender, RoutedEventArgs e)
    {
        // Surrounding whitespace is removed, and a blank result stops with a warning before any
        // folder is created.
        _root = PathBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(_root))
        {
            MessageBox.Show("Elige una carpeta de instalación.", "BriroNia", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try { Directory.CreateDirectory(_root); }
        catch (Exception ex)
        {
            MessageBox.Show($"No se pudo crear la carpeta:\n{ex.Message}", "BriroNia", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        SetupPanel.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Visible;
        await InstallAsync();
    }

    /// <summary>
    /// The steps run in order: engine update, optional realmlist, updater download, then shortcuts,
    /// because the shortcut target depends on whether the updater landed on disk. An exception from
    /// RunAsync or ResolveLauncher switches to the failure state, whose REINTENTAR button calls
    /// this method again.
    /// </summary>
    async Task InstallAsync()
    {
        try
        {
            PlayBtn.Visibility = Visibility.Collapsed;
            var cfg = new UpdaterConfig { ManifestUrl = _cfg.ManifestUrl, InstallRoot = _root, LauncherExe = _cfg.LauncherExe };
            // Progress<T> is created here on the UI thread, so each report is posted back to that
            // thread and OnProgress can set controls directly.
            var progress = new Progress<UpdateProgress>(OnProgress);
            var result = await _engine.RunAsync(cfg, _root, progress);
            _manifest = result.Manifest;

            if (_cfg.WriteRealmlist)
            {
                StatusText.Text = "Configurando el reino…";
                SubText.Text = ""; SpeedText.Text = ""; EtaText.Text = "";
                WriteRealmlist(_root, _cfg.RealmlistAddress);
            }

            // Instala también el actualizador dentro de la carpeta del juego.
            string updaterDest = await TryDownloadUpdaterAsync(_root);
            // Shortcuts target the downloaded updater when it exists; otherwise they target
            // whatever ResolveLauncher picks from the config and manifest.
            string launcher = File.Exists(updaterDest)
                ? updaterDest
                : UpdateEngine.ResolveLauncher(cfg, _manifest, _root);
            // Shortcut errors are swallowed, so a finished install still reports success.
            try
            {
                Shortcuts.Create(Path.Combine(Shortcuts.DesktopDir, _cfg.ShortcutName + ".lnk"), launcher, _root, "Jugar a BriroNia");
                Shortcuts.Create(Path.Combine(Shortcuts.StartMenuProgramsDir, _cfg.ShortcutName + ".lnk"), launcher, _root, "Jugar a BriroNia");
            }
            catch { }

            // The bar is forced to 100 because the last engine report may have been indeterminate
            // or below 100.
            Bar.IsIndeterminate = false; Bar.Value = 100;
            StatusText.Text = "¡Instalación completada!";
            SubText.Text = $"BriroNia está listo en:\n{_root}";
            PlayBtn.Content = "JUGAR";
            PlayBtn.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            Bar.IsIndeterminate = false;
            StatusText.Text = "No se pudo instalar";
            SubText.Text = ex.Message;
            SpeedText.Text = ""; EtaText.Text = "";
            PlayBtn.Content = "REINTENTAR";
            PlayBtn.Visibility = Visibility.Visible;
        }
    }

    void OnProgress(UpdateProgress p)
    {
        StatusText.Text = p.Status == "¡Todo actualizado!" ? "Verificando archivos…" : p.Status;
        SubText.Text = p.Detail;
        Bar.IsIndeterminate = p.Indeterminate;
        // Percent is capped at 100, and it is left alone for indeterminate reports, which keep the
        // previous value under the animation.
        if (!p.Indeterminate) Bar.Value = Math.Min(100, p.Percent);
        SpeedText.Text = p.Speed;
        EtaText.Text = p.Eta;
    }

    async void PlayBtn_Click(object sender, RoutedEventArgs e)
    {
        // The button's text decides its mode: after a failure it reads REINTENTAR and reruns the
        // install instead of launching.
        if ((string)PlayBtn.Content == "REINTENTAR")
        {
            PlayBtn.Visibility = Visibility.Collapsed;
            await InstallAsync();
            return;
        }

        try
        {
            string launcher = UpdateEngine.ResolveLauncher(new UpdaterConfig { LauncherExe = _cfg.LauncherExe },
                                                           _manifest ?? new Manifest(), _root);
            // A downloaded updater copy takes precedence over the resolved launcher, the same
            // choice InstallAsync makes for the shortcuts.
            string updaterCopy = Path.Combine(_root, "BriroNia-Updater.exe");
            if (File.Exists(updaterCopy)) launcher = updaterCopy;

            if (!File.Exists(launcher))
            {
                MessageBox.Show($"No encontré el ejecutable del juego en:\n{_root}",
                    "BriroNia", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The installer shuts down only after Process.Start returns; if starting fails, the
            // catch shows an error and leaves the window open.
            Process.Start(new ProcessStartInfo(launcher) { WorkingDirectory = _root, UseShellExecute = true });
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"No se pudo abrir el juego:\n{ex.Message}", "BriroNia", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // --- helpers ---
    async Task<Manifest> FetchManifestAsync()
    {
        // Throws on network errors and non-success status codes, and a JSON literal null becomes
        // the "Manifiesto inválido." exception.
        string json = await Http.GetStringAsync(_cfg.ManifestUrl);
        return JsonSerializer.Deserialize<Manifest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
               ?? throw new Exception("Manifiesto inválido.");
    }

    // Escribe realmlist.wtf (raíz + Data/<locale>) con set realmlist
    static void WriteRealmlist(string root, string addr)
    {
        // The same one-line content goes to the root and to each Data subfolder whose name has
        // exactly four characters; for example, Data\esES qualifies but Data\Interface does not.
        string content = $"set realmlist {addr}\r\n";
        TryWrite(Path.Combine(root, "realmlist.wtf"), content);
        string data = Path.Combine(root, "Data");
        if (Directory.Exists(data))
            foreach (var d in Directory.GetDirectories(data))
                if (Path.GetFileName(d).Length == 4) TryWrite(Path.Combine(d, "realmlist.wtf"), content);
    }

    static void TryWrite(string path, string content)
    {
        // The parent folder is created first, and any failure is skipped silently, so a missing
        // realmlist or updater config never fails the install.
        try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, content); }
        catch { }
    }

    // Descarga el updater al juego y le escribe un updater.config.json (manifiesto + lanzador).
    // Devuelve la ruta del exe.
    async Task<string> TryDownloadUpdaterAsync(string root)
    {
        string dest = Path.Combine(root, "BriroNia-Updater.exe");
        string part = dest + ".part";
        if (string.IsNullOrWhiteSpace(_cfg.UpdaterUrl)) return dest;
        try
        {
            StatusText.Text = "Instalando el actualizador…";
            SubText.Text = "";
            using var resp = await Http.GetAsync(_cfg.UpdaterUrl, HttpCompletionOption.ResponseHeadersRead);
            if (!resp.IsSuccessStatusCode) return dest;
            using var src = await resp.Content.ReadAsStreamAsync();
            // Se descarga a un .part y solo una copia completa reemplaza al exe.
            using (var fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                await src.CopyToAsync(fs);
            // Overwrite is allowed, so a rerun replaces an earlier updater; if the download fails
            // partway, the catch deletes the leftover .part.
            File.Move(part, dest, true);

            // updater.config.json: el updater usará el manifiesto de /updates.
            string cfgJson = "{\n"
                + "  \"manifestUrl\": \"https://gameserver.example/updates/manifest.json\",\n"
                + "  \"installRoot\": \"\",\n"
                + $"  \"launcherExe\": \"{_cfg.LauncherExe.Replace("\\", "\\\\")}\",\n"
                + "  \"autoPlay\": false\n"
                + "}\n";
            TryWrite(Path.Combine(root, "updater.config.json"), cfgJson);
        }
        catch { try { File.Delete(part); } catch { } }
        return dest;
    }
}
