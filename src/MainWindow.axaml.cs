using System;
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace ArcanumLauncherSetup;

/// <summary>
/// Setup — перший exe, що юзер запускає на машині. Має ЄДИНУ ціль:
/// скачати повний лаунчер (launcher_full з manifest, fallback на
/// launcher_modern_url) у %TEMP%, перевірити його, запустити та закритись.
/// </summary>
public partial class MainWindow : Window
{
    // Інсталер бере повний лаунчер: парсимо поле launcher_full.url з manifest.
    // Fallback на launcher_modern_url / ArcanumVSLauncher-modern.exe, якщо
    // manifest ще не оновлено.
    // SETUP_MANIFEST_URL вказує інший manifest (напр. сервер-замінник на цій машині).
    private static readonly string ManifestUrl =
        Environment.GetEnvironmentVariable("SETUP_MANIFEST_URL")
        ?? "https://launcher-downloads.example/launcher/manifest.json";

    /// <summary>
    /// One source for the window's lifetime. OnCancel cancels it and then closes the window.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    // Розумний floor: будь-який build лаунчера важить десятки-сотні МБ.
    // Якщо отримали щось менше 50 МБ — скоріш за все сервер повернув HTML-помилку
    // або обірваний файл. Запускати таке не можна.
    private const long MinExpectedBytes = 50L * 1024 * 1024;

    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// async void event handler. Every exception is caught below, so none escapes to the
    /// dispatcher.
    /// </summary>
    private async void OnInstall(object? sender, RoutedEventArgs e)
    {
        // Disabled while running, so two attempts never write the same .part at once (it is opened
        // with FileShare.None).
        InstallBtn.IsEnabled = false;
        try
        {
            var exePath = await DownloadModernAsync(_cts.Token);
            SetStatus("Запускаю інсталятор…");
            // Юзер дав згоду на інсталяцію, коли натиснув "Встановити" —
            // запускаємо завантажений лаунчер через UseShellExecute=true.
            LaunchAndExit(exePath);
        }
        catch (OperationCanceledException)
        {
            SetStatus("Скасовано.");
            InstallBtn.IsEnabled = true;
        }
        catch (Exception ex)
        {
            SetStatus("Помилка: " + ex.Message);
            InstallBtn.IsEnabled = true;
        }
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        _cts.Cancel();
        Close();
    }

    private async Task<string> DownloadModernAsync(CancellationToken ct)
    {
        SetStatus("Підключення до launcher-downloads.example…");

        // A fixed folder under %TEMP%, so the next run finds the same .part and can resume it.
        var temp = Path.Combine(Path.GetTempPath(), "ArcanumLauncherSetup");
        Directory.CreateDirectory(temp);
        // Скачуємо в .part, потім перейменовуємо у .exe, коли все готово —
        // під ім'ям .exe ніколи не лежить недокачаний файл. Недокачаний
        // .part при наступному запуску докачується через Range.
        var partPath = Path.Combine(temp, "ArcanumVSLauncher.exe.part");
        var exePath = Path.Combine(temp, "ArcanumVSLauncher.exe");

        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ArcanumLauncherSetup/1.0");

        // URL, SHA-256 і розмір повної версії беремо з manifest.
        SetStatus("Отримую інформацію про повну версію…");
        var release = await FetchFullReleaseAsync(http, ct);

        long resumeFrom = 0;
        if (File.Exists(partPath))
        {
            // If the length can't be read, the download starts from zero instead of failing.
            try { resumeFrom = new FileInfo(partPath).Length; }
            catch { resumeFrom = 0; }
            if (resumeFrom > 0)
                SetStatus($"Відновлюю з {resumeFrom/1024/1024} МБ…");
        }

        using var req = new HttpRequestMessage(HttpMethod.Get, release.Url);
        if (resumeFrom > 0)
            req.Headers.Range = new RangeHeaderValue(resumeFrom, null);
        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        var resumed = resp.StatusCode == System.Net.HttpStatusCode.PartialContent;
        // .part уже повний або більший за файл (напр. rename не вдався) — сервер
        // відповідає 416. Видаляємо .part, щоб наступна спроба качала заново.
        if (resp.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            try { File.Delete(partPath); } catch { }
        }
        // After a 416 the .part is already deleted. This line then throws, so the current attempt
        // fails and the next one downloads fresh.
        if (!resp.IsSuccessStatusCode && resp.StatusCode != System.Net.HttpStatusCode.PartialContent)
            resp.EnsureSuccessStatusCode();

        // Total file size. Example: resuming from 60 MB with a 206 reply that has Content-Range
        // total 200 MB gives 200 MB. Without Content-Range but with Content-Length 140 MB, it
        // gives 60 + 140 = 200 MB. With neither header it gives -1 and only the byte count is
        // shown.
        var total = resumed
            ? resp.Content.Headers.ContentRange?.Length
              ?? (resp.Content.Headers.ContentLength is long rl ? resumeFrom + rl : -1)
            : (resp.Content.Headers.ContentLength ?? -1);

        // The server ignored Range and sent the whole file with 200, so the old .part is dropped
        // and the copy restarts from zero. Appending here would duplicate bytes.
        if (!resumed && resumeFrom > 0)
        {
            try { File.Delete(partPath); } catch { }
            resumeFrom = 0;
        }

        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        // Append keeps the bytes already on disk when resuming; Create truncates any leftover
        // file.
        await using var file = new FileStream(partPath,
            resumeFrom > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None,
            81920);
        var buf = new byte[81920];
        long copied = resumeFrom;
        int n;
        while ((n = await stream.ReadAsync(buf.AsMemory(0, buf.Length), ct)) > 0)
        {
            await file.WriteAsync(buf.AsMemory(0, n), ct);
            copied += n;
            // total is -1 when the size is unknown. This guard also avoids dividing by zero.
            if (total > 0)
                SetProgress(copied * 100.0 / total,
                    $"Завантаження… {copied/1024/1024} / {total/1024/1024} МБ");
            else
                SetStatus($"Завантажено {copied/1024/1024} МБ");
        }
        // Закриваємо file stream явно ДО rename — інакше Windows
        // кидає IOException "file in use by another process".
        await file.DisposeAsync();

        // Applies to the total bytes in .part, including resumed bytes, not just this session's
        // bytes.
        if (copied < MinExpectedBytes)
            throw new InvalidDataException(
                $"Завантажений файл занадто малий ({copied} bytes) — можливо, помилка серверу.");

        // Перевіряємо SHA-256 після повного завантаження: сам розмір не
        // гарантує, що байти в середині не пошкоджені (напр. при докачуванні
        // .part). Очікуваний хеш береться з manifest.
        SetStatus("Перевіряю цілісність файлу…");
        try
        {
            var wantSha = release.Sha256;
            // Спершу size-check (миттєво, без читання всього файлу).
            // Якщо розмір не співпадає — файл неповний/не той, не витрачаємо
            // час на SHA.
            long? wantSz = release.Size > 0 ? release.Size : null;
            // A size of 0 from the manifest means "unknown", so the size check is skipped.
            if (wantSz is long sz && copied != sz)
            {
                try { File.Delete(partPath); } catch { }
                throw new InvalidDataException(
                    $"Розмір завантаженого файлу ({copied}) не відповідає manifest ({sz}). "
                    + "Спробуй ще раз — можливо стався збій передачі.");
            }
            // A missing or empty hash in the manifest skips the hash check. Only the size floor
            // and size check then apply.
            if (!string.IsNullOrEmpty(wantSha))
            {
                SetStatus("Обчислюю SHA-256…");
                // The hash is computed on .part before the rename, so a mismatched file never gets
                // the .exe name.
                var actualSha = await ComputeSha256Async(partPath, ct);
                if (!string.Equals(actualSha, wantSha, StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(partPath); } catch { }
                    throw new InvalidDataException(
                        "SHA-256 файлу не співпадає з manifest. Завантаження пошкоджене "
                        + "або підмінене — повтори інсталяцію.\n\n"
                        + $"Очікувано: {wantSha[..Math.Min(16, wantSha.Length)]}…\nОтримано:   {actualSha[..16]}…");
                }
            }
        }
        catch (InvalidDataException) { throw; }
        catch (OperationCanceledException) { throw; }
        catch (Exception hashEx)
        {
            // Неперевірений файл не запускаємо.
            throw new InvalidDataException(
                "Не вдалося перевірити SHA-256 (" + hashEx.Message + "). Повтори інсталяцію.",
                hashEx);
        }

        // Прибираємо старий .exe, якщо є, і перейменовуємо .part → .exe.
        try { if (File.Exists(exePath)) File.Delete(exePath); } catch { }
        // If deleting the old .exe failed above, this Move throws because the target still exists.
        // The error reaches OnInstall.
        File.Move(partPath, exePath);
        SetProgress(100, "Завантажено + перевірено.");
        return exePath;
    }

    private sealed record FullReleaseInfo(string Url, string? Sha256, long Size);

    /// <summary>
    /// Бере з manifest URL, SHA-256 і розмір повного лаунчера (launcher_full).
    /// Якщо launcher_full у manifest нема — fallback на launcher_modern_url
    /// або статичний ArcanumVSLauncher-modern.exe.
    /// </summary>
    private static async Task<FullReleaseInfo> FetchFullReleaseAsync(HttpClient http, CancellationToken ct)
    {
        using var doc = JsonDocument.Parse(
            await http.GetStringAsync(
                $"{ManifestUrl}?_={DateTime.UtcNow.Ticks}",
                ct));
        const string fallback = "https://launcher-downloads.example/launcher/ArcanumVSLauncher-full.exe";
        // The modern fields are read only when launcher_full is absent entirely. A launcher_full
        // entry without a url still uses the full-build fallback.
        if (doc.RootElement.TryGetProperty("launcher_full", out var full))
        {
            var url = full.TryGetProperty("url", out var u) && !string.IsNullOrWhiteSpace(u.GetString())
                ? u.GetString()! : fallback;
            // sha256 і size необов'язкові: якщо їх нема в manifest,
            // відповідну перевірку пропускаємо.
            string? sha = full.TryGetProperty("sha256", out var s) ? s.GetString() : null;
            // A non-numeric size makes GetInt64 throw, which fails the whole install.
            long sz = full.TryGetProperty("size", out var z) ? z.GetInt64() : 0;
            return new FullReleaseInfo(url, sha, sz);
        }
        var modernUrl = doc.RootElement.TryGetProperty("launcher_modern_url", out var f)
            && !string.IsNullOrWhiteSpace(f.GetString())
            ? f.GetString()!
            : "https://launcher-downloads.example/launcher/ArcanumVSLauncher-modern.exe";
        string? sha2 = doc.RootElement.TryGetProperty("launcher_modern_sha256", out var s2) ? s2.GetString() : null;
        long sz2 = doc.RootElement.TryGetProperty("launcher_modern_size", out var z2) ? z2.GetInt64() : 0;
        return new FullReleaseInfo(modernUrl, sha2, sz2);
    }

    /// <summary>SHA-256 файлу streaming'ом (не вантажить у пам'ять повністю).</summary>
    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        // Hashes incrementally with a 1 MB buffer, so memory use stays constant regardless of file
        // size.
        using var sha = SHA256.Create();
        await using var f = File.OpenRead(path);
        var buf = new byte[1024 * 1024];
        int n;
        while ((n = await f.ReadAsync(buf.AsMemory(0, buf.Length), ct)) > 0)
            sha.TransformBlock(buf, 0, n, null, 0);
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        // Lowercase hex. The caller compares case-insensitively anyway.
        return Convert.ToHexString(sha.Hash!).ToLowerInvariant();
    }

    private static void LaunchAndExit(string exePath)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                UseShellExecute = true,
            });
        }
        catch (Exception e)
        {
            // Writing log so user can hand it to support if the launch fails.
            try
            {
                File.WriteAllText(
                    Path.Combine(Path.GetTempPath(), "arcanum-setup-launch-fail.log"),
                    e.ToString());
            }
            catch { }
            // Rethrown so OnInstall shows the error and re-enables the button. Exit is not
            // reached.
            throw;
        }

        // Setup виходить одразу після запуску.
        Environment.Exit(0);
    }

    private void SetStatus(string text)
    {
        // Post queues the update on the UI thread, so this can be called from any thread. The text
        // changes later, not immediately.
        Dispatcher.UIThread.Post(() => Status.Text = text);
    }

    private void SetProgress(double pct, string text)
    {
        Dispatcher.UIThread.Post(() =>
        {
            Progress.Value = pct;
            Status.Text = text;
        });
    }
}
