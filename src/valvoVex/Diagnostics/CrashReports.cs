/*
 * Turns exceptions into small JSON crash reports in a local folder and later posts them to a
 * reporting endpoint. Capture prunes the folder, builds a report from type and method names only,
 * and writes it atomically. Record writes one the same way with the category and code given, also
 * for a failure without an exception, such as a game that exited non-zero. SendPendingAsync
 * uploads the oldest reports that have sat untouched for ten minutes. A file's last write time
 * serves as its retry clock: it is restamped before each attempt and after a failure.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace valvoVex.Diagnostics;

/// <summary>
/// Build always sets Schema to 1 and Code to null, and Frames holds at most 32 sanitised method
/// names.
/// </summary>
public sealed record CrashReport(
    int Schema, string Id, string Utc, string Source, string Category,
    string Version, string Os, string Architecture,
    string GraphicsAdapter, string GraphicsDriver,
    string ErrorType, int? Code, string[] Frames);

public sealed class CrashReports
{
    /// <summary>
    /// A serialized report larger than this is never written, and a stored file larger than this is
    /// deleted without being sent.
    /// </summary>
    public const int MaxBytes = 16384;
    private readonly string _directory;
    private readonly Uri _endpoint;
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _sending = new(1, 1);
    /// <summary>
    /// Serialises directory and file operations between capture and upload, while network calls run
    /// outside it.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// These are copied into each report when Build runs, so set them before crashes are captured.
    /// </summary>
    public string Version { get; set; } = "unknown";
    public string GraphicsAdapter { get; set; } = "unknown";
    public string GraphicsDriver { get; set; } = "unknown";

    public CrashReports(string directory, HttpClient? http = null, Uri? endpoint = null)
    {
        _directory = directory;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        _endpoint = endpoint ?? new Uri("http://patch.example:18080/reports/v1");
    }

    /// <summary>Prefer the dedicated directory below the install directory; LocalAppData is an explicit read-only-root fallback.</summary>
    public static string DirectoryFor(string installDirectory)
    {
        var preferred = Path.Combine(installDirectory, "CrashReport");
        try
        {
            // Creating and deleting a probe file proves write access, which CreateDirectory alone
            // does not prove when the folder already exists.
            Directory.CreateDirectory(preferred);
            var probe = Path.Combine(preferred, Guid.NewGuid().ToString("N") + ".probe");
            using (File.Create(probe)) { }
            File.Delete(probe);
            return preferred;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Errors from this fallback are not caught and reach the caller.
            preferred = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "valvoVex", "CrashReport");
            Directory.CreateDirectory(preferred);
            return preferred;
        }
    }

    public void Capture(Exception exception, string source) => Save(Build(exception, source, DateTime.UtcNow));

    public void Record(string source, string category, Exception? exception = null, int? code = null) =>
        Save(Build(exception, source, DateTime.UtcNow) with { Category = category, Code = code });

    private void Save(CrashReport report)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(_directory);
            // Pruning runs before the size check, so it happens even when the new report is then
            // dropped for size.
            CleanupLocked(10, DateTime.UtcNow);
        }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(report);
        if (bytes.Length > MaxBytes) return;
        lock (_gate)
        {
            // Colons become hyphens to form a valid file name. Writing to .tmp and then moving
            // means the *.json pattern never matches a half-written report.
            var final = Path.Combine(_directory, report.Utc.Replace(':', '-') + "__" + report.Id + ".json");
            var temporary = final + ".tmp";
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, final, true);
        }
    }

    public async Task SendPendingAsync(CancellationToken cancellationToken = default)
    {
        // A zero timeout makes an overlapping call return immediately instead of queueing.
        if (!await _sending.WaitAsync(0)) return;
        try
        {
            FileInfo[] files;
            lock (_gate)
            {
                Directory.CreateDirectory(_directory);
                files = new DirectoryInfo(_directory).GetFiles("*.json")
                    .Where(f => f.LastWriteTimeUtc <= DateTime.UtcNow.AddMinutes(-10))
                    .OrderBy(f => f.LastWriteTimeUtc).Take(10).ToArray();
            }
            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                byte[] body;
                lock (_gate)
                {
                    if (!File.Exists(file.FullName)) continue;
                    if (file.LastWriteTimeUtc > DateTime.UtcNow.AddMinutes(-10)) continue;
                    if (file.Length > MaxBytes) { File.Delete(file.FullName); continue; }
                    // Restamping before the read claims the file, so if the process dies
                    // mid-upload the report waits another ten minutes.
                    file.LastWriteTimeUtc = DateTime.UtcNow;
                    body = File.ReadAllBytes(file.FullName);
                }
                using var content = new ByteArrayContent(body);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                try
                {
                    using var response = await _http.PostAsync(_endpoint, content, cancellationToken);
                    // 400 and 413 are treated as final, like success, and the file is deleted. Any
                    // other status leaves it, already restamped, for a later pass.
                    if (response.StatusCode is HttpStatusCode.OK or HttpStatusCode.Accepted or
                        HttpStatusCode.BadRequest or HttpStatusCode.RequestEntityTooLarge)
                        lock (_gate) { if (File.Exists(file.FullName)) File.Delete(file.FullName); }
                }
                catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // Reached only on an HttpClient timeout, not on caller cancellation. The pass
                    // stops, so the remaining reports wait as well.
                    lock (_gate) { if (File.Exists(file.FullName)) File.SetLastWriteTimeUtc(file.FullName, DateTime.UtcNow); }
                    return;
                }
                catch (HttpRequestException)
                {
                    lock (_gate) { if (File.Exists(file.FullName)) File.SetLastWriteTimeUtc(file.FullName, DateTime.UtcNow); }
                    return;
                }
            }
        }
        finally { _sending.Release(); }
    }

    /// <summary>
    /// The caller must hold _gate.
    /// </summary>
    private void CleanupLocked(int maximum, DateTime now)
    {
        var files = new DirectoryInfo(_directory).GetFiles("*.json");
        // Reports older than a day are removed first.
        foreach (var file in files.Where(f => f.LastWriteTimeUtc < now.AddDays(-1))) file.Delete();
        files = new DirectoryInfo(_directory).GetFiles("*.json")
            .OrderBy(f => f.LastWriteTimeUtc).ToArray();
        // Keeps the newest maximum-1 so the incoming report makes maximum: with maximum 10 and 12
        // files left, SkipLast(9) deletes the 3 oldest.
        foreach (var file in files.SkipLast(Math.Max(0, maximum - 1))) file.Delete();
    }

    /// <summary>
    /// Truncates to 256 characters and replaces anything outside letters, digits and a few
    /// type-name symbols with '_', so "Foo Bar/Baz" becomes "Foo_Bar_Baz".
    /// </summary>
    private static string Technical(string value) =>
        Regex.Replace(value[..Math.Min(value.Length, 256)], @"[^A-Za-z0-9_.+`<>\[\],=-]", "_");

    public CrashReport Build(Exception? exception, string source, DateTime utc)
    {
        // A report without an exception has no frames and the error type "none".
        var frames = (exception == null ? null : new StackTrace(exception, true).GetFrames()) ?? [];
        // Frames without a method are dropped and repeated methods collapse, keeping the first 32.
        var methods = frames.Select(f => f.GetMethod())
            .Where(m => m != null)
            .Distinct()
            .Select(m => (m!.DeclaringType?.FullName ?? "unknown") + "." + m.Name)
            .Take(32)
            .Select(Technical).ToArray();
        // Only the source and exception type are hashed, so every crash of the same kind from one
        // source gets the same Id. The first 16 hex digits keep 64 bits of the hash.
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source + '\0' + exception?.GetType().FullName)));
        return new CrashReport(
            1, "CRASH-" + hex[..16], utc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), source,
            exception is OutOfMemoryException ? "memory" : "exception",
            Version, RuntimeInformation.OSDescription,
            RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            exception is AccessViolationException ? GraphicsAdapter : "not_applicable",
            exception is AccessViolationException ? GraphicsDriver : "not_applicable",
            exception == null ? "none" : Technical(exception.GetType().FullName ?? nameof(Exception)),
            null, methods);
    }
}
