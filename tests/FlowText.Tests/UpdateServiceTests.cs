/*
 * Tests the updater against a local HTTP server whose content each test swaps in. The static
 * constructor picks a free loopback port, points FLOWTEXT_UPDATE_URL at it, and starts a listener
 * that serves whatever Serve last put into the shared Files map. Each test calls Serve, then
 * Check, and inspects the returned message, the collected status lines and the .cmd scripts found
 * in the temp folder.
 */
using System.IO.Compression;

namespace FlowText.Win.Tests;

// HttpListener als Update-Server; braucht stubs/ im PATH und xvfb-run, wie im README.
public class UpdateServiceTests
{
    private static readonly Dictionary<string, byte[]> Files = new();
    private static readonly string Base;

    static UpdateServiceTests()
    {
        // Binding to port 0 lets the OS pick a free port; the probe is stopped so the HttpListener
        // can claim that same port.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Base = $"http://127.0.0.1:{port}/flowtext";
        Environment.SetEnvironmentVariable("FLOWTEXT_UPDATE_URL", Base);
        var listener = new HttpListener();
        // HttpListener prefixes must end with a slash.
        listener.Prefixes.Add(Base + "/");
        listener.Start();
        // This background loop runs for the life of the test process and answers one request at a
        // time.
        Task.Run(() =>
        {
            while (true)
            {
                var ctx = listener.GetContext();
                // Only the last path segment picks the file, so the manifest, zip and setup names
                // are the keys in Files.
                var name = ctx.Request.Url.AbsolutePath.Split('/').Last();
                // The lock is needed because Serve clears and refills Files from test threads
                // while this loop reads it.
                lock (Files)
                    if (Files.TryGetValue(name, out var body)) ctx.Response.OutputStream.Write(body, 0, body.Length);
                    else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        });
    }

    /// <summary>
    /// For example, Serve("9.9", Base + "/FlowText.zip") yields { "version": "9.9", "url":
    /// "…/FlowText.zip" } with no setupUrl key, an empty zip, and the three-byte setup file.
    /// </summary>
    private static void Serve(string version, string url, string? setupUrl = null, params string[] zipEntries)
    {
        var setup = setupUrl == null ? "" : $", \"setupUrl\": \"{setupUrl}\"";
        var zip = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed, which writes the
        // central directory that ToArray then captures.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            foreach (var entry in zipEntries)
                using (var w = new StreamWriter(archive.CreateEntry(entry).Open())) w.Write("x");
        lock (Files)
        {
            Files.Clear();
            Files["version-win.json"] = System.Text.Encoding.UTF8.GetBytes($"{{ \"version\": \"{version}\", \"url\": \"{url}\"{setup} }}");
            Files["FlowText.zip"] = zip.ToArray();
            Files["FlowText-Setup.exe"] = [1, 2, 3];
        }
    }

    /// <summary>
    /// The file name carries the current process id, which matches because the updater runs inside
    /// the test process.
    /// </summary>
    private static string Script(string kind) => File.ReadAllText(
        Path.Combine(Path.GetTempPath(), $"flowtext-{kind}-{System.Diagnostics.Process.GetCurrentProcess().Id}.cmd"));

    private static async Task<(string? Result, List<string> Status)> Check()
    {
        var status = new List<string>();
        return (await UpdateService.CheckAndInstallAsync(status.Add), status);
    }

    [Fact]
    public async Task SameVersionWithMorePartsIsUpToDate()
    {
        Serve("1.0.0", Base + "/FlowText.zip");
        var (result, status) = await Check();
        Assert.Equal($"FlowText ist aktuell ({UpdateService.CurrentVersion}).", result);
        Assert.Empty(status);
    }

    [Fact]
    public async Task InstallerIsDownloadedAndRunSilently()
    {
        // The leading v stays in the version. When setupUrl is present, the test expects the
        // installer to be used instead of the zip.
        Serve("v9.9", Base + "/FlowText.zip", Base + "/FlowText-Setup.exe");
        var (result, status) = await Check();
        Assert.Null(result);
        Assert.Equal(["Lade Update v9.9 …", "Installiere Update — FlowText startet gleich neu."], status);
        var setup = Path.Combine(Path.GetTempPath(), "FlowText-Setup-v9.9.exe");
        Assert.Equal([1, 2, 3], File.ReadAllBytes(setup));
        Assert.Contains($"\"{setup}\" /VERYSILENT", Script("setup"));
    }

    [Fact]
    public async Task ZipIsExtractedAndItsProgramFolderSwappedIn()
    {
        // FlowText.exe sits two folders deep, and the swap script is expected to copy from that
        // folder under the "new" extraction directory.
        Serve("9.9", Base + "/FlowText.zip", null, "paket/app/FlowText.exe");
        var (result, status) = await Check();
        Assert.Null(result);
        Assert.Equal(2, status.Count);
        var script = Script("swap");
        Assert.Contains($"{Path.Combine("new", "paket", "app")}\" \"", script);
        Assert.Contains("robocopy", script);
    }

    [Fact]
    public async Task ErrorPaths()
    {
        Serve("9.9", Base + "/FlowText.zip", null, "paket/liesmich.txt");
        Assert.Equal("Update-Zip enthält keine FlowText.exe.", (await Check()).Result);

        // A url pointing away from the update server is expected to produce neither a message nor
        // status lines.
        Serve("9.9", "http://anderswo.example/FlowText.zip");
        var (result, status) = await Check();
        Assert.Null(result);
        Assert.Empty(status);

        // With nothing served, the manifest request gets a 404 and the updater reports a failure
        // message.
        lock (Files) Files.Clear();
        Assert.StartsWith("Update fehlgeschlagen: ", (await Check()).Result);
    }
}
