/*
 * Runs a small Avalonia window that checks a JSON manifest on the update server, downloads and
 * installs a newer launcher build if needed, starts the launcher and then closes itself. Startup
 * builds the app, and App then creates BootWindow and starts BootRunner.RunAsync on a worker
 * thread. The worker reports progress only through BootWindow methods, which post their changes to
 * the UI thread. BootRunner fetches the manifest, compares versions, downloads and checks the
 * SHA-256, swaps the app folder and launches the executable with the bootstrap's own command-line
 * arguments. When the server cannot be reached, an already installed copy is started as is.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace Launcher.Boot;

/// <summary>
/// Маленький самообновляемый бутстрап EVELRISE Launcher (Windows).
///
/// При запуске он проверяет
/// <c>GET {host}/api/launcher/latest?os=win&amp;channel=stable</c>; если версия
/// отличается от установленной — тянет zip, сверяет SHA-256, распаковывает в
/// <c>%LOCALAPPDATA%/EvelRiseLauncher/app</c> и запускает основное
/// приложение-лаунчер. Если сервер недоступен — просто запускает
/// уже установленный лаунчер.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Kept so that Launch can pass the same command-line arguments on to the launcher executable.
    /// </summary>
    public static string[] Args { get; private set; } = [];

    [STAThread]
    private static void Main(string[] args)
    {
        Args = args;
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont();
}

internal sealed class App : Application
{
    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            // Closing the main window ends the process, so both CloseApp and the Close button shut
            // down the bootstrap.
            lifetime.ShutdownMode = ShutdownMode.OnMainWindowClose;
            var window = new BootWindow();
            lifetime.MainWindow = window;
            // The boot sequence runs on a thread-pool thread so that network and disk work never
            // block the UI. For that reason every BootWindow update goes through the dispatcher.
            _ = Task.Run(() => BootRunner.RunAsync(window));
        }

        base.OnFrameworkInitializationCompleted();
    }
}

/// <summary>
/// Маленькое тёмное окно в стиле EvelRise с лаймовой полоской прогресса.
/// </summary>
internal sealed class BootWindow : Window
{
    private static readonly IBrush Accent = new SolidColorBrush(Color.Parse("#C2E36E"));
    private static readonly IBrush TextPrimary = new SolidColorBrush(Color.Parse("#E6EBE3"));
    private static readonly IBrush TextSecondary = new SolidColorBrush(Color.Parse("#8F9A93"));
    private static readonly IBrush Border = new SolidColorBrush(Color.Parse("#2A332E"));
    private static readonly IBrush ErrorRed = new SolidColorBrush(Color.Parse("#FF6B61"));

    private readonly TextBlock _status;
    private readonly ProgressBar _bar;
    private readonly Button _close;

    public BootWindow()
    {
        Title = "EvelRise";
        Width = 470;
        Height = 224;
        CanResize = false;
        ShowInTaskbar = true;
        // With no system title bar there is no built-in close control, so Fail reveals the _close
        // button to give the user a way out.
        WindowDecorations = WindowDecorations.None;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var logo = new TextBlock
        {
            Text = "EVELRISE",
            FontSize = 28,
            FontWeight = FontWeight.Bold,
            LetterSpacing = 4,
            Foreground = TextPrimary,
        };
        var sub = new TextBlock
        {
            Text = "Лаунчер",
            FontSize = 12,
            Foreground = TextSecondary,
            Margin = new Thickness(1, 3, 0, 0),
        };
        _status = new TextBlock
        {
            Text = "Запуск…",
            FontSize = 13,
            Foreground = TextPrimary,
            TextWrapping = TextWrapping.Wrap,
        };
        _bar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            IsIndeterminate = true,
            Height = 4,
            CornerRadius = new CornerRadius(0),
            Foreground = Accent,
            Background = Border,
        };
        _close = new Button
        {
            Content = "Закрыть",
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Right,
            Background = Brushes.Transparent,
            Foreground = TextSecondary,
            Padding = new Thickness(14, 8),
            CornerRadius = new CornerRadius(0),
        };
        _close.Click += (_, _) => Close();

        var stack = new StackPanel
        {
            Spacing = 12,
            Margin = new Thickness(0, 28, 0, 0),
            Children = { _status, _bar, _close },
        };
        var root = new StackPanel
        {
            Margin = new Thickness(34, 30, 34, 30),
            VerticalAlignment = VerticalAlignment.Center,
            Children = { logo, sub, stack },
        };

        Content = new Avalonia.Controls.Border
        {
            BorderBrush = new SolidColorBrush(Color.Parse("#6B7A70")),
            BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(Color.Parse("#0B0E0D")),
            Child = root,
        };
    }

    /// <summary>
    /// Can be called from any thread, because the text change is queued to the UI thread.
    /// </summary>
    public void SetStatus(string s) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(delegate { _status.Text = s; });

    public void SetIndeterminate() =>
        Avalonia.Threading.Dispatcher.UIThread.Post(delegate { _bar.IsIndeterminate = true; });

    /// <summary>
    /// Takes a fraction, not a percentage. For example, 0.42 becomes 42, and a value above 1.0
    /// (more bytes received than expected) is clamped to 100.
    /// </summary>
    public void SetProgress(double f) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(delegate
        {
            _bar.IsIndeterminate = false;
            _bar.Value = Math.Clamp(f * 100, 0, 100);
        });

    /// <summary>
    /// Hides the progress bar and shows the Close button. After this the window stays open until
    /// the user closes it.
    /// </summary>
    public void Fail(string message) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(delegate
        {
            _bar.IsVisible = false;
            _status.Foreground = ErrorRed;
            _status.Text = "Ошибка: " + message;
            _close.IsVisible = true;
        });

    public void CloseApp() => Avalonia.Threading.Dispatcher.UIThread.Post(Close);
}

internal static class BootRunner
{
    private static string ApiBase =>
        Environment.GetEnvironmentVariable("EVELRISE_LAUNCHER_API") is { Length: > 0 } over
            ? over.TrimEnd('/')
            : "https://updates.example";

    private static readonly string InstallRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EvelRiseLauncher");

    private static string AppDir => Path.Combine(InstallRoot, "app");
    private static string VersionFile => Path.Combine(AppDir, ".launcher-version");
    private static string LauncherExe => Path.Combine(AppDir, "Launcher.App.exe");

    /// <summary>
    /// Проверяет обновления, при необходимости обновляет, запускает лаунчер.
    /// </summary>
    public static async Task RunAsync(BootWindow ui)
    {
        try
        {
            ui.SetStatus("Проверка обновлений…");
            var latest = await TryFetchLatestAsync();
            bool installed = File.Exists(LauncherExe);
            // The version is empty when nothing is installed or the version file is missing. A
            // non-empty server version then differs from it, which forces an install.
            string current = installed && File.Exists(VersionFile)
                ? File.ReadAllText(VersionFile).Trim()
                : "";

            // A null result covers any fetch failure. An installed copy is launched unchanged, and
            // only a first run with no server ends in an error.
            if (latest is null)
            {
                if (installed)
                {
                    Launch(ui);
                    return;
                }

                ui.Fail("нет связи с сервером, а лаунчер ещё не установлен.\n" +
                        "Проверьте интернет и запустите снова.");
                return;
            }

            // The comparison is exact and ordinal, not ordered, so any difference installs the
            // server's build, even an older version number.
            if (!installed || !string.Equals(current, latest.Version, StringComparison.Ordinal))
            {
                ui.SetStatus($"Загрузка лаунчера {latest.Version}…");
                string zip = await DownloadVerifiedAsync(latest, ui);

                ui.SetStatus("Установка…");
                ui.SetIndeterminate();
                // An IOException is swallowed only when a copy is already installed, so that copy
                // keeps running. On a first install it reaches the outer catch and shows as an
                // error.
                try
                {
                    Install(zip, latest.Version);
                }
                catch (IOException) when (installed)
                {
                    // Установленный лаунчер занят — оставляем текущую версию и
                    // обновим при следующем запуске.
                }
                finally
                {
                    // The downloaded zip is removed whether installation succeeded or failed.
                    try { File.Delete(zip); } catch { }
                }
            }

            ui.SetStatus("Запуск лаунчера…");
            Launch(ui);
        }
        catch (Exception e)
        {
            // Any failure in the sequence, including a hash mismatch or a failed first install,
            // ends with its message on screen.
            ui.Fail(e.Message);
        }
    }

    /// <summary>
    /// Returns null instead of throwing on any error: a timeout after 20 seconds, a non-success
    /// status, bad JSON, or a download URL whose scheme or host differs from ApiBase. The host
    /// check ignores case and does not compare ports.
    /// </summary>
    private static async Task<LauncherLatest?> TryFetchLatestAsync()
    {
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri(ApiBase + "/"), Timeout = TimeSpan.FromSeconds(20) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("EvelRiseLauncherStub/1");
            string json = await http.GetStringAsync("api/launcher/latest?os=win&channel=stable");
            var latest = System.Text.Json.JsonSerializer.Deserialize(json, BootJson.Default.LauncherLatest);
            return latest is not null &&
                   Uri.TryCreate(latest.Url, UriKind.Absolute, out var u) &&
                   u.Scheme == new Uri(ApiBase).Scheme &&
                   string.Equals(u.Host, new Uri(ApiBase).Host, StringComparison.OrdinalIgnoreCase)
                ? latest
                : null;
        }
        catch
        {
            return null; // сервер недоступен — дальше живёт установленный лаунчер
        }
    }

    private static async Task<string> DownloadVerifiedAsync(LauncherLatest latest, BootWindow ui)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
        // ResponseHeadersRead lets the body stream to disk in chunks instead of being buffered in
        // memory first.
        using var resp = await http.GetAsync(latest.Url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        // The Content-Length header is preferred over the manifest size. If both are missing or 0,
        // no progress is reported.
        long total = resp.Content.Headers.ContentLength ?? latest.Size;

        string tmp = Path.Combine(Path.GetTempPath(), "evelrise-launcher-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            await using (var src = await resp.Content.ReadAsStreamAsync())
            await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true))
            {
                byte[] buf = new byte[65536];
                long done = 0;
                int r;
                while ((r = await src.ReadAsync(buf)) > 0)
                {
                    await fs.WriteAsync(buf.AsMemory(0, r));
                    done += r;
                    // For example, 5,000,000 bytes out of 20,000,000 reports 0.25, which shows as
                    // 25%.
                    if (total > 0)
                        ui.SetProgress((double)done / total);
                }
            }
        }
        catch
        {
            // A download cut off midway leaves no partial file behind.
            try { File.Delete(tmp); } catch { }
            // The rethrow keeps the original exception so that RunAsync shows its message.
            throw;
        }

        string actual;
        // The hash is computed on a second read of the closed file, so it covers exactly the bytes
        // that Install will extract.
        await using (var check = File.OpenRead(tmp))
        {
            byte[] hash = await System.Security.Cryptography.SHA256.HashDataAsync(check);
            // The hex string is lowercased, but the comparison below ignores case anyway, so the
            // manifest may use either case.
            actual = Convert.ToHexString(hash).ToLowerInvariant();
        }
        if (!string.Equals(actual, latest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            try { File.Delete(tmp); } catch { }
            throw new Exception("контрольная сумма не совпала — загрузка повреждена. Попробуйте снова.");
        }
        return tmp;
    }

    /// <summary>
    /// Распаковка во временную папку рядом с текущей копией с последующей
    /// заменой папки: текущая уходит в .old, новая встаёт на её место,
    /// старая удаляется.
    /// </summary>
    private static void Install(string zip, string version)
    {
        Directory.CreateDirectory(InstallRoot);
        string newDir = AppDir + ".new";
        string oldDir = AppDir + ".old";
        // A leftover ".new" folder from an interrupted run is cleared so extraction starts from an
        // empty folder.
        if (Directory.Exists(newDir))
            Directory.Delete(newDir, recursive: true);
        System.IO.Compression.ZipFile.ExtractToDirectory(zip, newDir);
        // The version file is written inside the new folder before the swap, so the files and
        // their recorded version change together.
        File.WriteAllText(Path.Combine(newDir, ".launcher-version"), version);

        if (Directory.Exists(oldDir))
        {
            try { Directory.Delete(oldDir, recursive: true); } catch { }
        }
        // The current copy moves to ".old" first and then ".new" takes its name. Between these two
        // moves no "app" folder exists; if the second move fails, the current copy moves back.
        bool moved = Directory.Exists(AppDir);
        if (moved)
            Directory.Move(AppDir, oldDir);
        try
        {
            Directory.Move(newDir, AppDir);
        }
        catch (IOException) when (moved)
        {
            // Restores the previous copy so that "app" exists again, then rethrows. RunAsync keeps
            // the old version only when it was installed before.
            Directory.Move(oldDir, AppDir);
            throw;
        }
        if (Directory.Exists(oldDir))
        {
            // A failure to delete here is ignored. The next Install tries again to remove ".old"
            // before swapping.
            try { Directory.Delete(oldDir, recursive: true); } catch { }
        }
    }

    private static void Launch(BootWindow ui)
    {
        // Reached both after an install and on the offline path, so an "app" folder without the
        // executable ends in an error here.
        if (!File.Exists(LauncherExe))
        {
            ui.Fail("лаунчер не найден после установки.");
            return;
        }
        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = LauncherExe,
            UseShellExecute = false,
            WorkingDirectory = AppDir,
        };
        // Each argument is added separately through ArgumentList, so arguments containing spaces
        // reach the launcher unchanged.
        foreach (string arg in Program.Args) psi.ArgumentList.Add(arg);
        System.Diagnostics.Process.Start(psi);
        // Closing the main window ends the bootstrap once the launcher process has started.
        ui.CloseApp();
    }
}

/// <summary>
/// This shape matches the manifest JSON. Missing string fields stay "" and a missing size stays 0,
/// which DownloadVerifiedAsync treats as an unknown length.
/// </summary>
internal sealed class LauncherLatest
{
    [System.Text.Json.Serialization.JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("size")]
    public long Size { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("notes")]
    public string? Notes { get; set; }
}
