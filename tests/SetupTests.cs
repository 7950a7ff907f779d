/*
 * Runs headless Avalonia tests of MainWindow against the download-server stub, which is started
 * in-process on loopback and serves the Served folder. The static constructor starts the server
 * once and writes the launcher payload. It also points SETUP_MANIFEST_URL at the stub and TMPDIR
 * at Root, where the tests expect the download folder. Each test writes its own manifest.json,
 * then drives the window either through its buttons or through the Download helper, which calls
 * the private DownloadModernAsync directly. All tests share the static server and files, so the
 * instance constructor resets the manifest and the download folder first.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ArcanumLauncherSetup;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Setup.Tests.TestApp))]

namespace Setup.Tests;

/// <summary>
/// Builds the same App on the headless platform; the assembly attribute makes AvaloniaFact tests
/// use it.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public class SetupTests
{
    // Сервер-замінник роздає теку Served на loopback; програма качає в Root/ArcanumLauncherSetup.
    private static readonly string Root = Directory.CreateTempSubdirectory("setup-tests").FullName;
    private static readonly string Served = Directory.CreateDirectory(Path.Combine(Root, "served")).FullName;
    private static readonly string DownloadDir = Path.Combine(Root, "ArcanumLauncherSetup");
    private static readonly string Exe = Path.Combine(DownloadDir, "ArcanumVSLauncher.exe");
    /// <summary>
    /// 50 MiB plus 4096 bytes, 52,432,896 in all, of random content, so a matching hash can only
    /// come from the served bytes.
    /// </summary>
    private static readonly byte[] Launcher = RandomNumberGenerator.GetBytes(50 * 1024 * 1024 + 4096);
    private static readonly string BaseUrl;
    private static readonly string LauncherUrl;

    static SetupTests()
    {
        // Build drops the first argument before creating the app, so "--urls" reaches the host;
        // port 0 lets the system pick a free port, and Urls holds the bound address after
        // StartAsync.
        var server = DownloadServer.Program.Build([Served, "--urls", "http://127.0.0.1:0"]);
        server.StartAsync().GetAwaiter().GetResult();
        BaseUrl = server.Urls.First();
        LauncherUrl = BaseUrl + "/full.exe";
        File.WriteAllBytes(Path.Combine(Served, "full.exe"), Launcher);
        Environment.SetEnvironmentVariable("SETUP_MANIFEST_URL", BaseUrl + "/manifest.json");
        Environment.SetEnvironmentVariable("TMPDIR", Root);
        // Root is deleted only at process exit, because the server keeps serving from it for every
        // test.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, true);
    }

    /// <summary>
    /// xUnit builds a new instance per test, so each test starts with no manifest on the server and
    /// no leftover download or .part.
    /// </summary>
    public SetupTests()
    {
        File.Delete(Path.Combine(Served, "manifest.json"));
        Clean();
    }

    private static void Clean()
    {
        if (Directory.Exists(DownloadDir))
            Directory.Delete(DownloadDir, true);
    }

    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    private static void WriteManifest(object manifest) =>
        File.WriteAllText(Path.Combine(Served, "manifest.json"), JsonSerializer.Serialize(manifest));

    /// <summary>
    /// DownloadModernAsync returns the task of the final path, so an exception inside it surfaces
    /// at this await, which is what ThrowsAsync relies on; RunJobs then flushes queued UI updates
    /// so the progress bar reads its final value.
    /// </summary>
    private static async Task<(MainWindow Window, string Exe)> Download()
    {
        var window = new MainWindow();
        window.Show();
        var download = typeof(MainWindow).GetMethod("DownloadModernAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var exe = await (Task<string>)download.Invoke(window, [CancellationToken.None])!;
        Dispatcher.UIThread.RunJobs();
        return (window, exe);
    }

    [AvaloniaFact]
    public void Cancel_ClosesReadyWindow()
    {
        var window = new MainWindow();
        var closed = false;
        window.Closed += (_, _) => closed = true;
        window.Show();

        Assert.Equal("Готовий до завантаження.", window.FindControl<TextBlock>("Status")!.Text);
        Assert.True(window.FindControl<Button>("InstallBtn")!.IsEnabled);

        window.FindControl<Button>("CancelBtn")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.True(closed);
    }

    [AvaloniaFact]
    public async Task Install_DownloadsVerifiesAndRenamesFullLauncher()
    {
        WriteManifest(new { launcher_full = new { url = LauncherUrl, sha256 = Sha(Launcher), size = Launcher.Length } });

        var (window, exe) = await Download();

        Assert.Equal(Exe, exe);
        Assert.True(File.ReadAllBytes(exe).AsSpan().SequenceEqual(Launcher));
        // The download goes through a .part file that must be renamed away on success.
        Assert.False(File.Exists(Exe + ".part"));
        Assert.Equal(100, window.FindControl<ProgressBar>("Progress")!.Value);
    }

    [AvaloniaFact]
    public async Task Install_FallsBackToModernUrlWithoutLauncherFull()
    {
        // No launcher_full object, only the flat launcher_modern_* keys.
        WriteManifest(new { launcher_modern_url = LauncherUrl, launcher_modern_sha256 = Sha(Launcher), launcher_modern_size = Launcher.Length });

        var (_, exe) = await Download();

        Assert.True(File.ReadAllBytes(exe).AsSpan().SequenceEqual(Launcher));
    }

    [AvaloniaFact]
    public async Task Install_ResumesPartThroughRange()
    {
        // .part із нулів замість початку файлу: лише докачаний через Range хвіст
        // дає саме ці байти, тож SHA-256 з manifest сходиться тільки при докачуванні.
        const int kept = 20 * 1024 * 1024;
        Directory.CreateDirectory(DownloadDir);
        File.WriteAllBytes(Exe + ".part", new byte[kept]);
        // 20 MiB of zeros followed by Launcher from offset 20,971,520; a fresh download would give
        // Launcher itself and fail this hash.
        var expected = new byte[kept].Concat(Launcher.Skip(kept)).ToArray();
        WriteManifest(new { launcher_full = new { url = LauncherUrl, sha256 = Sha(expected), size = Launcher.Length } });

        var (_, exe) = await Download();

        Assert.True(File.ReadAllBytes(exe).AsSpan().SequenceEqual(expected));

        // Повний .part (напр. rename не вдався): Range з його довжини сервер відкидає 416;
        // .part видалено, тож наступна спроба качає заново, а не впирається в той самий 416.
        File.WriteAllBytes(Exe + ".part", Launcher);
        WriteManifest(new { launcher_full = new { url = LauncherUrl, sha256 = Sha(Launcher), size = Launcher.Length } });

        // The full-length .part turns the Range request into a 416, surfacing as
        // HttpRequestException; the retry then must succeed from scratch.
        await Assert.ThrowsAsync<HttpRequestException>(Download);
        (_, exe) = await Download();

        Assert.True(File.ReadAllBytes(exe).AsSpan().SequenceEqual(Launcher));
    }

    [AvaloniaFact]
    public async Task Install_RefusesTooSmallWrongSizeOrWrongSha()
    {
        var small = RandomNumberGenerator.GetBytes(1024);
        File.WriteAllBytes(Path.Combine(Served, "small.exe"), small);
        // A 1024-byte file with matching hash and size, the real file with a size one byte too
        // large, and the real file with another file's hash; each must raise InvalidDataException.
        foreach (var full in new[]
                 {
                     new { url = BaseUrl + "/small.exe", sha256 = Sha(small), size = small.Length },
                     new { url = LauncherUrl, sha256 = Sha(Launcher), size = Launcher.Length + 1 },
                     new { url = LauncherUrl, sha256 = Sha(small), size = Launcher.Length },
                 })
        {
            // Cleared each round so a .part from the previous case is not resumed.
            Clean();
            WriteManifest(new { launcher_full = full });

            await Assert.ThrowsAsync<InvalidDataException>(Download);

            Assert.False(File.Exists(Exe));
        }
    }

    [AvaloniaFact]
    public async Task InstallButton_ShowsErrorAndEnablesItselfAgainWhenManifestMissing()
    {
        var window = new MainWindow();
        window.Show();
        var status = window.FindControl<TextBlock>("Status")!;
        var install = window.FindControl<Button>("InstallBtn")!;

        install.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The click handler runs asynchronously, so this polls up to 200 times 50 ms, about 10
        // seconds, pumping the dispatcher; the manifest was deleted by the constructor, so
        // fetching it fails.
        for (var i = 0; i < 200 && status.Text?.StartsWith("Помилка:") != true; i++)
        {
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
        }

        Assert.StartsWith("Помилка:", status.Text);
        // After the error the button must be usable again for another attempt.
        Assert.True(install.IsEnabled);
    }
}
