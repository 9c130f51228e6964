/*
 * Tests the update engine end to end against a small local HTTP server that serves an in-memory
 * file map. Each test gets a fresh server on a free loopback port and its own temp folder, both
 * removed in Dispose. Publish writes a manifest and its files into the server map and returns a
 * config pointing at it. A recording IProgress keeps every report so tests can check the first and
 * last. Further tests cover launcher resolution, byte formatting and loading
 * installer.config.json.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EvroNex.Tests;

public class UpdateEngineTests : IDisposable
{
    readonly Server _server = new();
    /// <summary>
    /// A random folder name keeps each test's install state apart.
    /// </summary>
    readonly string _root = Path.Combine(Path.GetTempPath(), "evronex-" + Guid.NewGuid().ToString("N"));
    readonly Progress _progress = new();

    static readonly byte[] Exe = Encoding.UTF8.GetBytes("game exe");
    /// <summary>
    /// 200,000 random bytes need several 81,920-byte reads and cannot be matched by a zero-filled
    /// copy of the same length.
    /// </summary>
    readonly byte[] Common = RandomNumberGenerator.GetBytes(200_000);

    public void Dispose()
    {
        _server.Dispose();
        // Recursive delete removes downloaded files and any leftover .part files.
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    // The manifest lives in updates/, so the files are fetched relative to its folder.
    UpdaterConfig Publish(params (string path, byte[] data)[] files)
    {
        // Hashes are emitted in lower case, so every run also exercises the engine's
        // case-insensitive hash compare.
        var manifest = new
        {
            version = "1.2",
            files = files.Select(f => new { path = f.path, size = f.data.Length, sha256 = Convert.ToHexString(SHA256.HashData(f.data)).ToLowerInvariant() }),
        };
        _server.Files["updates/manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(manifest);
        foreach (var f in files) _server.Files["updates/" + f.path] = f.data;
        return new UpdaterConfig { ManifestUrl = _server.Url + "updates/manifest.json", InstallRoot = _root };
    }

    [Fact]
    public async Task InstallsIntoEmptyFolder()
    {
        var cfg = Publish(("BriroNia.exe", Exe), ("Data/common.dat", Common));

        var result = await new UpdateEngine().RunAsync(cfg, _root, _progress);

        Assert.Equal(Exe, File.ReadAllBytes(Path.Combine(_root, "BriroNia.exe")));
        Assert.Equal(Common, File.ReadAllBytes(Path.Combine(_root, "Data", "common.dat")));
        Assert.Equal(2, result.Downloaded);
        Assert.Equal(Exe.Length + Common.Length, result.Bytes);
        Assert.False(result.UpToDate);
        Assert.Equal("1.2", result.Manifest.Version);
        // The manifest fetch is the first report and is indeterminate; the final report is the
        // completion message.
        Assert.True(_progress.Seen[0].Indeterminate);
        Assert.Equal("¡Todo actualizado!", _progress.Seen[^1].Status);
    }

    [Fact]
    public async Task SecondRunIsUpToDateAndRepairsChangedFiles()
    {
        var cfg = Publish(("BriroNia.exe", Exe), ("Data/common.dat", Common));
        await new UpdateEngine().RunAsync(cfg, _root, _progress);

        var again = await new UpdateEngine().RunAsync(cfg, _root, _progress);
        Assert.True(again.UpToDate);
        Assert.Equal(0, again.Downloaded);

        // Same size, other bytes: only the hash tells.
        string common = Path.Combine(_root, "Data", "common.dat");
        File.WriteAllBytes(common, new byte[Common.Length]);
        var repaired = await new UpdateEngine().RunAsync(cfg, _root, _progress);
        // Only the damaged file is fetched again; the exe still matches.
        Assert.Equal(1, repaired.Downloaded);
        Assert.Equal(Common, File.ReadAllBytes(common));
    }

    [Fact]
    public async Task FailsOnMissingManifestAndOnHashMismatch()
    {
        var missing = new UpdaterConfig { ManifestUrl = _server.Url + "nothing/manifest.json" };
        // The server answers 404 here, which makes the manifest fetch throw.
        await Assert.ThrowsAnyAsync<Exception>(() => new UpdateEngine().RunAsync(missing, _root, _progress));

        var cfg = Publish(("Data/common.dat", Common));
        // Replacing the served bytes after Publish leaves the manifest hash describing the real
        // data, so the download fails verification.
        _server.Files["updates/Data/common.dat"] = new byte[Common.Length];
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => new UpdateEngine().RunAsync(cfg, _root, _progress));
        Assert.Contains("Data/common.dat", ex.Message);
        // The failed file never reaches its final name; only the .part copy was written.
        Assert.False(File.Exists(Path.Combine(_root, "Data", "common.dat")));
    }

    [Fact]
    public void ResolvesLauncherFromConfigElseFromManifest()
    {
        // Game.EXE checks that the .exe match ignores case and that bin/ becomes a platform path.
        var manifest = new Manifest { Files = { new() { Path = "Data/common.dat" }, new() { Path = "bin/Game.EXE" } } };

        Assert.Equal(Path.Combine(_root, "Custom.exe"),
            UpdateEngine.ResolveLauncher(new UpdaterConfig { LauncherExe = "Custom.exe" }, manifest, _root));
        Assert.Equal(Path.Combine(_root, "bin", "Game.EXE"),
            UpdateEngine.ResolveLauncher(new UpdaterConfig(), manifest, _root));
    }

    [Fact]
    public void FormatsBytes()
    {
        Assert.Equal("0 B", UpdateEngine.FormatBytes(0));
        Assert.Equal("1023 B", UpdateEngine.FormatBytes(1023));
        Assert.Equal("1 KB", UpdateEngine.FormatBytes(1024));
        Assert.Equal("300 MB", UpdateEngine.FormatBytes(300L << 20));
        Assert.Equal("5 GB", UpdateEngine.FormatBytes(5L << 30));
    }

    [Fact]
    public void LoadsInstallerConfigOrFallsBackToDefaults()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "installer.config.json");
        try
        {
            // Oddly cased keys check that loading matches property names without case;
            // ShortcutName is absent and must keep its default.
            File.WriteAllText(path, """{"manifesturl": "http://127.0.0.1:1/m.json", "WRITEREALMLIST": true, "LauncherExe": "x.exe"}""");
            var c = InstallerConfig.Load();
            Assert.Equal("http://127.0.0.1:1/m.json", c.ManifestUrl);
            Assert.True(c.WriteRealmlist);
            Assert.Equal("x.exe", c.LauncherExe);
            Assert.Equal("BriroNia", c.ShortcutName);

            // Malformed JSON must fall back to defaults rather than throw.
            File.WriteAllText(path, "{ not json");
            Assert.Equal(new InstallerConfig().ManifestUrl, InstallerConfig.Load().ManifestUrl);
        }
        finally { File.Delete(path); }
        // With the file deleted, defaults apply again.
        Assert.False(InstallerConfig.Load().WriteRealmlist);
    }

    sealed class Progress : IProgress<UpdateProgress>
    {
        public readonly List<UpdateProgress> Seen = new();
        /// <summary>
        /// Records every report in call order for later assertions.
        /// </summary>
        public void Report(UpdateProgress value) => Seen.Add(value);
    }

    // Serves Files (path below the root -> bytes) on 127.0.0.1 at a free port; anything else is 404.
    sealed class Server : IDisposable
    {
        readonly HttpListener _listener = new();
        public readonly Dictionary<string, byte[]> Files = new();
        public readonly string Url;

        public Server()
        {
            // Binding port 0 lets the OS pick a free port, which is read back and released so
            // HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The accept loop runs in the background for the life of the server.
            _ = Task.Run(ServeAsync);
        }

        async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext ctx;
                // Closing the listener makes GetContextAsync throw, which ends the loop.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                // Request paths lose their leading slash to match keys such as
                // updates/manifest.json.
                if (Files.TryGetValue(ctx.Request.Url!.AbsolutePath.TrimStart('/'), out var body))
                    await ctx.Response.OutputStream.WriteAsync(body);
                else
                    ctx.Response.StatusCode = 404;
                // Closing the response sends it, with the body or the 404 status.
                ctx.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
