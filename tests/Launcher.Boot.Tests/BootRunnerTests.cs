using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]
[assembly: AvaloniaTestApplication(typeof(Launcher.Boot.Tests.TestAppBuilder))]

namespace Launcher.Boot.Tests;

public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// Runs the real boot sequence against a small update server on 127.0.0.1. BootRunner fixes its
/// install folder on first use, so all tests share one data folder and run one after another.
/// </summary>
public sealed class BootRunnerTests : IDisposable
{
    /// <summary>
    /// Static, so every test uses the same folder; BootRunner keeps whatever install folder it
    /// resolved on first use.
    /// </summary>
    private static readonly string Data = Directory.CreateTempSubdirectory("evelrise-boot-").FullName;
    private static readonly string Temp = Path.Combine(Data, "tmp");
    private static readonly string Root = Path.Combine(Data, "EvelRiseLauncher");
    private static readonly string AppDir = Path.Combine(Root, "app");
    private static readonly string Ran = Path.Combine(Data, "ran");
    /// <summary>
    /// Tests assert that the bootstrap requests exactly this path and query, as HttpListener
    /// reports it.
    /// </summary>
    private const string ManifestPath = "/api/launcher/latest?os=win&channel=stable";

    private readonly List<HttpListener> _servers = [];
    private readonly List<string> _requests = [];

    static BootRunnerTests()
    {
        // Set in the static constructor so it is in place before any test touches BootRunner; the
        // install folder then lands in Root under this directory.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        // On Linux the runtime's temp path follows TMPDIR, so downloads land in Temp, which tests
        // expect to be empty afterwards.
        Environment.SetEnvironmentVariable("TMPDIR", Temp);
    }

    public BootRunnerTests()
    {
        // Each test starts from no install, an empty Temp, no Ran file and empty arguments.
        foreach (string dir in new[] { Root, Temp })
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        Directory.CreateDirectory(Temp);
        File.Delete(Ran);
        SetArgs();
    }

    public void Dispose()
    {
        // Closing a listener makes its pending GetContextAsync throw, which ends that server's
        // loop.
        foreach (var server in _servers) server.Close();
    }

    [AvaloniaFact]
    public async Task FirstInstall_UnpacksThePackageAndStartsItWithTheArguments()
    {
        Serve("2.0", Package("2.0", "data.txt"));
        SetArgs("--profile", "two words");

        var window = await Boot();

        Assert.True(File.Exists(Path.Combine(AppDir, "data.txt")));
        Assert.Equal("2.0", File.ReadAllText(Path.Combine(AppDir, ".launcher-version")));
        Assert.False(Directory.Exists(AppDir + ".new"));
        Assert.False(Directory.Exists(AppDir + ".old"));
        Assert.Empty(Directory.GetFiles(Temp));
        // The script echoes the version followed by $*, so the two arguments come back joined by
        // spaces.
        Assert.Equal("2.0 --profile two words", LauncherRun());
        // After a successful start the window is hidden; on errors it stays visible.
        Assert.False(window.IsVisible);
    }

    [AvaloniaFact]
    public async Task Update_ReplacesTheOlderCopyAndClearsALeftoverNewFolder()
    {
        InstallCopy("1.0");
        // A leftover .new folder with stale.txt, which must not survive or leak into the new copy.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(AppDir + ".new").FullName, "stale.txt"), "");
        Serve("2.0", Package("2.0", "new.txt"));

        await Boot();

        // Only new.txt is left, so the old copy's old.txt and the stale file are both gone.
        Assert.Equal(["new.txt"], Directory.GetFiles(AppDir, "*.txt").Select(Path.GetFileName));
        Assert.Equal("2.0", File.ReadAllText(Path.Combine(AppDir, ".launcher-version")));
        Assert.False(Directory.Exists(AppDir + ".new"));
        Assert.Equal("2.0", LauncherRun());
    }

    [AvaloniaFact]
    public async Task UpToDate_StartsTheInstalledCopyWithoutDownloading()
    {
        InstallCopy("2.0");
        // The package holds version 3.0, so a download would show up as "3.0" from LauncherRun and
        // as a second request.
        Serve("2.0", Package("3.0", "new.txt"));

        await Boot();

        Assert.Equal([ManifestPath], _requests);
        Assert.Equal("2.0", LauncherRun());
    }

    [AvaloniaFact]
    public async Task Offline_StartsTheInstalledCopyOrShowsTheError()
    {
        // Nothing listens on a freshly freed port, so the manifest request fails to connect.
        Environment.SetEnvironmentVariable("EVELRISE_LAUNCHER_API", $"http://127.0.0.1:{FreePort()}");

        var window = await Boot();
        Assert.StartsWith("Ошибка: нет связи с сервером", Status(window).Text);
        Assert.True(CloseButton(window).IsVisible);
        Assert.True(window.IsVisible);

        // The server address is unchanged, so the second boot is offline too and must fall back to
        // this copy.
        InstallCopy("1.0");
        await Boot();
        Assert.Equal("1.0", LauncherRun());
    }

    [AvaloniaFact]
    public async Task ManifestUrlOnAnotherHostOrScheme_CountsAsNoServer()
    {
        Serve("2.0", Package("2.0", "new.txt"), url: "http://localhost/pkg.zip");
        var window = await Boot();
        Assert.StartsWith("Ошибка: нет связи с сервером", Status(window).Text);

        Serve("2.0", Package("2.0", "new.txt"), url: "https://127.0.0.1/pkg.zip");
        window = await Boot();
        Assert.StartsWith("Ошибка: нет связи с сервером", Status(window).Text);
        // Only the two manifest requests arrive; neither off-host url is fetched.
        Assert.Equal([ManifestPath, ManifestPath], _requests);
    }

    [AvaloniaFact]
    public async Task BrokenPackage_ShowsTheErrorAndInstallsNothing()
    {
        // The manifest announces a hash other than the package's, so the downloaded bytes fail the
        // check.
        Serve("2.0", Package("2.0", "new.txt"), sha256: new string('0', 64));
        var window = await Boot();
        Assert.Contains("контрольная сумма не совпала", Status(window).Text);
        Assert.True(CloseButton(window).IsVisible);
        Assert.False(Directory.Exists(AppDir));
        Assert.Empty(Directory.GetFiles(Temp));

        // A package without Launcher.App.exe installs, but there is nothing to start.
        var zip = new MemoryStream();
        // leaveOpen keeps the stream usable after disposal, which writes the archive's central
        // directory.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
            archive.CreateEntry("readme.txt");
        Serve("2.0", zip.ToArray());
        window = await Boot();
        Assert.Equal("Ошибка: лаунчер не найден после установки.", Status(window).Text);
        Assert.True(CloseButton(window).IsVisible);
    }

    private static async Task<BootWindow> Boot()
    {
        var window = new BootWindow();
        window.Show();
        await BootRunner.RunAsync(window);
        // Runs queued UI-thread work so that status and visibility updates are applied before the
        // assertions read them.
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// Single throws unless the window has exactly one Button.
    /// </summary>
    private static Button CloseButton(BootWindow window) =>
        window.GetVisualDescendants().OfType<Button>().Single();

    // The status line stands just above the progress bar and the Close button.
    private static TextBlock Status(BootWindow window) =>
        (TextBlock)((StackPanel)CloseButton(window).Parent!).Children[0];

    /// <summary>
    /// Program.Args is static, hence the null target.
    /// </summary>
    private static void SetArgs(params string[] args) =>
        typeof(Program).GetProperty(nameof(Program.Args))!.SetValue(null, args);

    /// <summary>Waits for the launcher script and returns the version and arguments it wrote.</summary>
    private static string LauncherRun()
    {
        // Polls for up to 100 × 100 ms = 10 s; the trailing newline from echo marks a complete
        // write. If the file never appears, the read below throws.
        for (int i = 0; i < 100 && !(File.Exists(Ran) && File.ReadAllText(Ran).EndsWith('\n')); i++)
            Thread.Sleep(100);
        return File.ReadAllText(Ran).Trim();
    }

    /// <summary>A launcher app of the given version: a shell script that records that it ran.</summary>
    private static void WriteApp(string dir, string version)
    {
        string exe = Path.Combine(Directory.CreateDirectory(dir).FullName, "Launcher.App.exe");
        // The Ran path is single-quoted so the shell takes it as one word.
        File.WriteAllText(exe, $"#!/bin/sh\necho \"{version} $*\" > '{Ran}'\n");
        // 0b111_101_101 is octal 755: owner rwx, group and others r-x.
        File.SetUnixFileMode(exe, (UnixFileMode)0b111_101_101);
    }

    private static void InstallCopy(string version)
    {
        WriteApp(AppDir, version);
        File.WriteAllText(Path.Combine(AppDir, ".launcher-version"), version);
        // old.txt marks files from the installed copy so an update can be seen removing them.
        File.WriteAllText(Path.Combine(AppDir, "old.txt"), "");
    }

    private static byte[] Package(string version, string extraFile)
    {
        // The folder is deleted first so extra files from an earlier package don't end up in this
        // one.
        string dir = Path.Combine(Data, "package");
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        WriteApp(dir, version);
        File.WriteAllText(Path.Combine(dir, extraFile), "");
        var zip = new MemoryStream();
        ZipFile.CreateFromDirectory(dir, zip);
        return zip.ToArray();
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port; the listener is stopped so the port can be reused.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Serves the manifest and the package on 127.0.0.1 and points the bootstrap at it. The url and
    /// the hash default to the package's real ones.
    /// </summary>
    private void Serve(string version, byte[] package, string? url = null, string? sha256 = null)
    {
        // Each call gets its own port and listener; setting the variable last points later boots
        // at the newest server.
        int port = FreePort();
        string api = $"http://127.0.0.1:{port}";
        byte[] manifest = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            version,
            url = url ?? api + "/pkg.zip",
            sha256 = sha256 ?? Convert.ToHexString(SHA256.HashData(package)),
            size = package.Length,
        }));
        var listener = new HttpListener();
        listener.Prefixes.Add(api + "/");
        listener.Start();
        _servers.Add(listener);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch { return; }
                // The loop runs on the thread pool, so additions are locked.
                lock (_requests) _requests.Add(ctx.Request.Url!.PathAndQuery);
                // Every path other than the manifest path gets the package bytes.
                byte[] body = ctx.Request.Url.AbsolutePath == "/api/launcher/latest" ? manifest : package;
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        Environment.SetEnvironmentVariable("EVELRISE_LAUNCHER_API", api);
    }
}
