/*
 * Brings a game folder in line with a remote manifest. RunAsync fetches and parses the manifest,
 * then checks each listed file's existence, size and SHA-256 to build a pending list. Each pending
 * file is then streamed to a .part file while being hashed, and is renamed into place only when
 * the hash matches. Every phase reports through the caller's IProgress, and any failure ends the
 * run with an exception. LocalPath and HashMatches serve both the check and the download phases.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace EvroNex;

// Descarga y verifica los archivos del manifiesto en la carpeta del juego.
public class UpdateEngine
{
    /// <summary>
    /// A single client is shared by every run and request.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(60) };

    public async Task<UpdateResult> RunAsync(UpdaterConfig cfg, string root, IProgress<UpdateProgress> progress)
    {
        progress.Report(new UpdateProgress { Indeterminate = true, Status = "Descargando el manifiesto…" });
        Manifest manifest;
        try
        {
            string json = await Http.GetStringAsync(cfg.ManifestUrl);
            // Case-insensitive matching lets lower-case JSON keys fill the PascalCase properties;
            // a literal null document becomes an error.
            manifest = JsonSerializer.Deserialize<Manifest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                       ?? throw new Exception("Manifiesto vacío.");
        }
        catch (Exception ex)
        {
            // Any fetch or parse failure, including a non-success status from GetStringAsync, is
            // rethrown with the URL and keeps the original as inner exception.
            throw new Exception($"No se pudo leer el manifiesto ({cfg.ManifestUrl}):\n{ex.Message}", ex);
        }

        var pending = new List<ManifestFile>();
        for (int i = 0; i < manifest.Files.Count; i++)
        {
            var f = manifest.Files[i];
            // Percent counts files checked, not bytes: with 4 files it reads 0, 25, 50, 75.
            progress.Report(new UpdateProgress { Status = "Verificando archivos…", Detail = f.Path, Percent = 100.0 * i / manifest.Files.Count });
            string local = LocalPath(root, f.Path);
            // Short-circuit order hashes a file only when it exists and has the listed size; a
            // same-size file with other bytes is still caught by the hash.
            if (!File.Exists(local) || new FileInfo(local).Length != f.Size || !HashMatches(await HashFileAsync(local), f)) pending.Add(f);
        }

        long total = pending.Sum(f => f.Size), done = 0;
        var sw = Stopwatch.StartNew();
        long lastReportMs = 0;
        var buffer = new byte[81920];
        // Paths resolve against the manifest's folder, so with updates/manifest.json the entry
        // Data/common.dat is fetched from updates/Data/common.dat.
        var baseUri = new Uri(cfg.ManifestUrl);
        for (int i = 0; i < pending.Count; i++)
        {
            var f = pending[i];
            string dest = LocalPath(root, f.Path), part = dest + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // ResponseHeadersRead lets the body be streamed instead of buffered whole.
            using var resp = await Http.GetAsync(new Uri(baseUri, f.Path), HttpCompletionOption.ResponseHeadersRead);
            if (!resp.IsSuccessStatusCode)
                throw new Exception($"No se pudo descargar {f.Path} (HTTP {(int)resp.StatusCode}).");
            using var src = await resp.Content.ReadAsStreamAsync();
            // Writing to .part leaves any existing copy at dest untouched until the new bytes are
            // verified.
            using var fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None);
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            int n;
            while ((n = await src.ReadAsync(buffer)) > 0)
            {
                await fs.WriteAsync(buffer.AsMemory(0, n));
                sha.AppendData(buffer, 0, n);
                // done runs across all pending files, so Percent and the result's Bytes cover the
                // whole download.
                done += n;
                // Skips reporting until 200 ms of stopwatch time have passed since the last
                // report.
                if (sw.ElapsedMilliseconds - lastReportMs < 200) continue;
                lastReportMs = sw.ElapsedMilliseconds;
                // Average speed since downloading began; the 1 ms floor avoids dividing by zero.
                double speed = done / Math.Max(sw.Elapsed.TotalSeconds, 0.001);
                // With total 300000, done 100000 and speed 50000 B/s the ETA is 4 s, shown as
                // 00:00:04; Percent is 100 when total is 0.
                progress.Report(new UpdateProgress
                {
                    Status = "Descargando archivos…",
                    Detail = $"{f.Path} ({i + 1}/{pending.Count})",
                    Percent = total > 0 ? 100.0 * done / total : 100,
                    Speed = FormatBytes((long)speed) + "/s",
                    Eta = "Quedan " + TimeSpan.FromSeconds(Math.Ceiling(Math.Max(0, total - done) / speed)).ToString(@"hh\:mm\:ss"),
                });
            }
            // The handle opened with FileShare.None must be released before the rename; the using
            // would only release it at the end of the iteration.
            fs.Dispose();
            if (!HashMatches(sha.GetHashAndReset(), f))
                throw new Exception($"El archivo {f.Path} llegó dañado (SHA-256 distinto del manifiesto).");
            // Overwrite replaces any older copy in a single move.
            File.Move(part, dest, true);
        }

        progress.Report(new UpdateProgress { Status = "¡Todo actualizado!", Percent = 100 });
        return new UpdateResult { Manifest = manifest, Downloaded = pending.Count, Bytes = done, UpToDate = pending.Count == 0 };
    }

    public static string FormatBytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB" };
        double v = bytes;
        int u = 0;
        // Divides by 1024 until below 1024 or at GB, then prints at most one decimal: 1536 gives
        // 1.5 KB, 1023 stays 1023 B.
        while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
        return $"{v:0.#} {units[u]}";
    }

    public static string ResolveLauncher(UpdaterConfig cfg, Manifest manifest, string root)
    {
        // A configured launcher wins; otherwise the first .exe in manifest order, matched without
        // case. With neither, exe is empty and the result is the root folder itself.
        string exe = !string.IsNullOrWhiteSpace(cfg.LauncherExe)
            ? cfg.LauncherExe
            : manifest.Files.FirstOrDefault(f => f.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))?.Path ?? "";
        return Path.GetFullPath(LocalPath(root, exe));
    }

    static string LocalPath(string root, string relative) =>
        Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));

    static async Task<byte[]> HashFileAsync(string path)
    {
        using var fs = File.OpenRead(path);
        return await SHA256.HashDataAsync(fs);
    }

    /// <summary>
    /// ToHexString yields upper-case hex, so the case-insensitive compare also accepts lower-case
    /// manifest hashes.
    /// </summary>
    static bool HashMatches(byte[] hash, ManifestFile f) =>
        Convert.ToHexString(hash).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase);
}
