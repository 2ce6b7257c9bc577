/*
 * Checks a release's file list against an embedded ECDSA public key, then works out which local
 * files need replacing and downloads them into place. FetchManifestAsync must run first: it
 * rejects a bad signature or unsafe entries, and its result feeds FindOutdatedAsync, whose
 * returned list goes to DownloadAsync. Those two share a per-file cache of size, write time and
 * hash. FindOutdatedAsync loads that cache, both methods save it back to disk, and Remember
 * records each file that has just been hashed or written. Downloads go to a .part file beside the
 * target and replace it only after size and SHA-256 match, either as one stream or, for chunked
 * files, from pieces fetched by hash.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace elreLix.Launcher;

/// <summary>The published file list: what a release must consist of.</summary>
sealed record Manifest(int build, string version, string notes,
    List<ManifestFile> files, string? gameExe = null,
    List<ManifestFile>? launcher = null);

/// <summary>
/// Last verified state of a local file; an entry is trusted only when size and
/// timestamp still match (see <see cref="Updater.FindOutdatedAsync"/>).
/// </summary>
sealed record CacheEntry(long Size, long Ticks, string Sha256);

/// <summary>Download and verification of manifest-described release files.</summary>
sealed class Updater
{
    /// <summary>
    /// Buffer size for the file streams and for the copy loop in DownloadOneAsync: 262,144 bytes.
    /// </summary>
    private const int BufferBytes = 256 * 1024;
    /// <summary>
    /// Total tries per file in DownloadAsync, counting the first; between tries it waits 1 s, then
    /// 2 s.
    /// </summary>
    private const int Attempts = 3;

    private readonly HttpClient _http;
    private readonly LauncherConfig _config;
    private readonly string _baseDir;
    private readonly string _cachePath;
    /// <summary>
    /// Keyed by the path exactly as written in the manifest. LoadCache replaces the whole
    /// dictionary, and Remember writes to it under a lock.
    /// </summary>
    private Dictionary<string, CacheEntry> _cache = [];

    public Updater(LauncherConfig config, string baseDir)
    {
        // The handler decodes gzip or deflate responses, so the byte counts and hashes below apply
        // to the decoded content.
        _http = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        }) { Timeout = TimeSpan.FromSeconds(30) };
        _config = config;
        _baseDir = baseDir;
        // The cache file sits in the base directory alongside the game files it describes.
        _cachePath = Path.Combine(baseDir, "launcher-cache.json");
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("valvoVex-Launcher/1.0");
    }

    /// <summary>
    /// Url and Channel are joined as they are, so any separator between them must already end Url;
    /// the trailing slash lets file names be appended directly.
    /// </summary>
    private string ChannelUrl => _config.Url + _config.Channel + "/";

    /// <summary>Loads the signed manifest. On anything other than success an update must not start.</summary>
    public async Task<Manifest> FetchManifestAsync(CancellationToken ct)
    {
        // The raw bytes are kept rather than a string because the signature is checked over
        // exactly these bytes, and the same buffer is then deserialized.
        var json = await _http.GetByteArrayAsync(new Uri(ChannelUrl + "manifest.json"), ct);
        // The signature file holds base64 text; surrounding whitespace such as a trailing newline
        // is trimmed first, and malformed base64 throws FormatException.
        var signature = Convert.FromBase64String(
            (await _http.GetStringAsync(new Uri(ChannelUrl + "manifest.sig"), ct)).Trim());

        // The key ships as an embedded resource named public.key, so it does not come through the
        // download channel.
        using var publicKey = Assembly.GetExecutingAssembly().GetManifestResourceStream("public.key")
            ?? throw new InvalidOperationException("Launcher is missing its public key.");
        using var keyStream = new MemoryStream();
        publicKey.CopyTo(keyStream);
        using var signer = ECDsa.Create();
        // The resource bytes are read as a DER SubjectPublicKeyInfo; the count of bytes read is
        // discarded.
        signer.ImportSubjectPublicKeyInfo(keyStream.ToArray(), out _);
        // VerifyData hashes the manifest bytes with SHA-256 and expects the signature in the
        // default IEEE P1363 format; nothing is parsed until this passes.
        if (!signer.VerifyData(json, signature,
                HashAlgorithmName.SHA256))
            throw new InvalidDataException("Patch signature is invalid. The update server cannot be trusted.");

        // Case-insensitive matching lets keys such as Files or SHA256 bind to the lower-case
        // record parameters; a JSON null document becomes the empty-manifest error.
        var manifest = JsonSerializer.Deserialize<Manifest>(json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("Manifest is empty.");
        // A signed manifest can still be defective, so its paths and hashes are checked here.
        if (manifest.gameExe is not null)
        {
            // The executable must pass the same path rules as files and end in .exe in any letter
            // case: bin/Game.EXE passes, ../Game.exe fails.
            if (!IsSafe(manifest.gameExe) ||
                !manifest.gameExe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Invalid game executable in manifest.");
        }
        // One bad entry rejects the whole manifest, so a partly valid list is not returned.
        foreach (var file in manifest.files)
        {
            // Each file needs a safe relative path, a size of zero or more, and a hash that
            // PatchChunks.ValidHash accepts.
            if (!IsSafe(file.path) || file.size < 0 || !valvoVex.Patching.PatchChunks.ValidHash(file.sha256))
                throw new InvalidDataException($"Invalid manifest file: {file.path}");
            // Chunk lists are checked against the declared size here, and again just before
            // reconstruction.
            if (file.chunks is not null)
                valvoVex.Patching.PatchChunks.Validate(file.size, file.chunks);
        }
        // The launcher update is its own two-file descriptor, strict in contrast to
        // files: a self-update must not wander anywhere but the two known files.
        if (manifest.launcher is not null)
        {
            // Requires exactly two entries with distinct paths, each Launcher.exe or launcher.cfg,
            // so each name appears once. Sizes must be positive, whereas ordinary files may be
            // empty.
            if (manifest.launcher.Count != 2 ||
                manifest.launcher.Select(file => file.path).Distinct(StringComparer.Ordinal).Count() != 2 ||
                manifest.launcher.Any(file => file.path is not ("Launcher.exe" or "launcher.cfg")
                    || file.size <= 0 || !valvoVex.Patching.PatchChunks.ValidHash(file.sha256)))
                throw new InvalidDataException("Invalid Launcher update descriptor.");
        }
        return manifest;
    }

    /// <summary>
    /// Accepts only non-empty relative paths with no colon and no empty or .. segment, splitting on
    /// both slash kinds: data/a.pck passes, while data//a.pck, a/../x, /x and C:x fail.
    /// </summary>
    private static bool IsSafe(string path) =>
        path.Length > 0 && !Path.IsPathRooted(path) && !path.Contains(':')
        && !path.Split('/', '\\').Any(part => part is ".." or "");

    /// <summary>
    /// Forward slashes from the manifest become the platform separator and the result is made
    /// absolute under the base directory; callers rely on IsSafe having run first.
    /// </summary>
    private string Resolve(string relative) =>
        Path.GetFullPath(Path.Combine(_baseDir, relative.Replace('/', Path.DirectorySeparatorChar)));

    /// <summary>Whether the running copy deviates from the signed launcher descriptor.</summary>
    public bool NeedsLauncherUpdate(Manifest manifest) =>
        manifest.launcher is not null && manifest.launcher.Any(file =>
        {
            // A missing file or a wrong size is decided without hashing. HashFile returns
            // lower-case hex and the comparison is ordinal, so a manifest hash matches only in
            // lower case.
            var local = Resolve(file.path);
            return !File.Exists(local) || new FileInfo(local).Length != file.size
                || HashFile(local) != file.sha256;
        });

    /// <summary>
    /// Finds outdated files: existing ones need size and hash to match — the hash check is
    /// the delta measure, the size is the short-circuit that avoids hashing gigabytes.
    /// With <see cref="LauncherConfig.VerifyOnStart"/> cheap <c>.pck</c> checks (existence and
    /// size) become full hash checks as well.
    /// </summary>
    public async Task<List<ManifestFile>> FindOutdatedAsync(
        Manifest manifest, Action<int, int> progress, CancellationToken ct)
    {
        // When the cache file exists it replaces the in-memory cache on each call; a missing file
        // leaves the current entries in place.
        LoadCache();
        var outdated = new List<ManifestFile>();
        // The scan runs on a thread-pool thread, so progress is invoked from that thread, and a
        // Windows Forms caller must marshal it to the UI thread.
        await Task.Run(() =>
        {
            for (var i = 0; i < manifest.files.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var file = manifest.files[i];
                // Reported before the file is checked, as a one-based position and a count, e.g. 1
                // of 40 for the first file.
                progress(i + 1, manifest.files.Count);

                var localPath = Resolve(file.path);
                var info = new FileInfo(localPath);
                // A missing file or a size mismatch is marked outdated without reading its
                // contents.
                if (!info.Exists || info.Length != file.size)
                {
                    outdated.Add(file);
                    continue;
                }
                // An unchanged .pck with a matching cache entry counts as verified: this
                // keeps a game start on the order of seconds instead of a multi-gigabyte hash.
                if (file.path.EndsWith(".pck", StringComparison.OrdinalIgnoreCase)
                    && !_config.VerifyOnStart
                    && _cache.TryGetValue(file.path, out var cached)
                    && cached.Size == info.Length
                    && cached.Ticks == info.LastWriteTimeUtc.Ticks
                    && cached.Sha256 == file.sha256)
                    continue;

                // A matching hash refreshes the cache entry with the current write time, so a
                // later scan can skip hashing this file if it is a .pck.
                if (HashFile(info.FullName) == file.sha256)
                    Remember(file, info);
                else
                    outdated.Add(file);
            }
        }, ct);
        // Saved once, after the whole scan; a cancellation throws before this point, so hashes
        // found so far stay only in memory.
        SaveCache();
        return outdated;
    }

    /// <summary>
    /// Downloads files with per-file size and hash verification. <paramref name="progress"/>
    /// gets the total bytes done so far, the planned total and the average speed in B/s;
    /// every file gets up to three attempts.
    /// </summary>
    public async Task DownloadAsync(List<ManifestFile> files,
        Action<long, long, double> progress, CancellationToken ct)
    {
        // The planned total counts real transfer sizes: for a chunked file only the
        // chunks that are missing locally.
        var indexes = new Dictionary<string, Dictionary<string, valvoVex.Patching.LocalChunk>>();
        var total = 0L;
        foreach (var file in files)
        {
            // Files with a null or empty chunk list take the whole-file path.
            var chunked = file.chunks is { Count: > 0 };
            if (!chunked)
            {
                total += file.size;
                continue;
            }
            // The index of the current local file is built off the calling thread and is looked up
            // by chunk hash below.
            var index = await Task.Run(() => valvoVex.Patching.PatchChunks.Index(Resolve(file.path), ct), ct);
            // missingBytes holds the bytes still to fetch: the sizes of chunks with no local entry
            // of the same hash and size. A 100 MB file missing 30 MB is chunked and adds 30 MB to
            // total; one missing 90 MB is downloaded whole and adds 100 MB.
            var missingBytes = file.chunks!.Where(chunk => !index.TryGetValue(chunk.sha256, out var found) || found.Size != chunk.size).Sum(chunk => (long)chunk.size);
            // A chunked transfer only pays off below 80% of the whole file;
            // otherwise the whole file is downloaded.
            if (missingBytes < file.size * 0.8) { indexes.Add(file.path, index); total += missingBytes; }
            else { total += file.size; }
        }
        // Math.Max keeps the reported total at least 1, so a caller computing a fraction never
        // divides by zero when every file is empty.
        progress(0, Math.Max(1, total), 0);
        long done = 0, windowBytes = 0;
        var clock = Stopwatch.StartNew();
        long windowStart = 0;
        double speed = 0;
        // DownloadOneAsync calls Advance with each block of bytes. Once a window of at least one
        // second has passed, speed becomes that window's bytes per second: 5,000,000 bytes over
        // 1,250 ms gives 4,000,000 B/s. Between windows the last speed is reported again.
        void Advance(long bytes)
        {
            done += bytes;
            windowBytes += bytes;
            var elapsed = clock.ElapsedMilliseconds - windowStart;
            if (elapsed >= 1000)
            {
                speed = windowBytes * 1000.0 / elapsed;
                windowStart = clock.ElapsedMilliseconds;
                windowBytes = 0;
            }
            progress(done, Math.Max(1, total), speed);
        }
        foreach (var file in files)
        {
            var attempt = 1;
            while (true)
            {
                // done is recorded before each try so the bytes of a failed try can be taken back
                // off the reported total.
                var rollback = done;
                try
                {
                    // A file with no entry in indexes gets null and is downloaded whole, even if
                    // it has chunks.
                    await DownloadOneAsync(file, Advance, ct,
                        indexes.GetValueOrDefault(file.path));
                    break;
                }
                catch (Exception) when (attempt < Attempts && !ct.IsCancellationRequested)
                {
                    // Reached only while another attempt remains and no cancellation is requested.
                    // A third failure, or a failure after cancellation, propagates, and the
                    // remaining files are not attempted.
                    done = rollback;
                    // The wait grows linearly, 1,000 ms after the first failure and 2,000 ms after
                    // the second, and is cut short by ct.
                    await Task.Delay(1000 * attempt, ct);
                    attempt++;
                }
            }
        }
        // Reached only if every file succeeded; an exception skips the save, leaving Remember's
        // new entries in memory.
        SaveCache();
    }

    private async Task DownloadOneAsync(ManifestFile file, Action<long> advance,
        CancellationToken ct, Dictionary<string, valvoVex.Patching.LocalChunk>? localIndex = null)
    {
        // Both paths write to a .part file beside the target and move it over the target only
        // after verification.
        var target = Resolve(file.path);
        var temp = target + ".part";
        // Creates missing parent folders for nested paths such as data/maps/a.pck.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        // The chunked path runs only when DownloadAsync chose it by passing an index.
        if (file.chunks is { Count: > 0 } && localIndex is not null)
        {
            valvoVex.Patching.PatchChunks.Validate(file.size, file.chunks);
            try
            {
                // The callback fetches one chunk by its hash from the channel's chunks folder;
                // advance, the local index and the current target path are passed along with it.
                await valvoVex.Patching.PatchChunks.ReconstructAsync(target, temp, file.chunks, async (chunk, token) =>
                {
                    using var response = await _http.GetAsync(new Uri(ChannelUrl + "chunks/" + chunk.sha256),
                        HttpCompletionOption.ResponseHeadersRead, token);
                    response.EnsureSuccessStatusCode();
                    using var stream = await response.Content.ReadAsStreamAsync(token);
                    // The buffer is sized from the declared chunk size, and ReadExactlyAsync
                    // throws EndOfStreamException if the body is shorter.
                    var bytes = new byte[chunk.size];
                    await stream.ReadExactlyAsync(bytes, token);
                    // A chunk must be exactly its declared size; surplus bytes are rejected.
                    if (await stream.ReadAsync(new byte[1], token) != 0)
                        throw new InvalidDataException("Oversized patch chunk.");
                    return bytes;
                }, advance, ct, localIndex, Resolve(file.path));

                // The callback checks only each chunk's length, so the assembled file's size and
                // full SHA-256 are what confirm it.
                if (new FileInfo(temp).Length != file.size || HashFile(temp) != file.sha256)
                    throw new InvalidDataException($"Reconstructed file is corrupt: {file.path}");
                File.Move(temp, target, true);
                Remember(file, new FileInfo(target));
            }
            catch
            {
                // Any failure, including cancellation and the corruption check, removes the .part
                // file and rethrows so DownloadAsync can retry.
                if (File.Exists(temp))
                    File.Delete(temp);
                throw;
            }
            return;
        }

        // Each path segment is percent-escaped separately so the slashes stay separators: maps/my
        // map.pck becomes maps/my%20map.pck.
        var url = ChannelUrl + "files/" + string.Join('/', file.path.Split('/').Select(Uri.EscapeDataString));

        // ResponseHeadersRead returns once the headers arrive, so the body is streamed instead of
        // buffered in memory.
        using var response = await _http.GetAsync(new Uri(url), HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        // One pass: what gets written is at the same time what gets hashed,
        // so the verification costs no second read of the whole file.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long written = 0;
        // FileMode.Create truncates a .part file left by an earlier try; the stream uses
        // asynchronous I/O.
        using (var source = await response.Content.ReadAsStreamAsync(ct))
        using (var destination = new FileStream(temp, FileMode.Create, FileAccess.Write,
            FileShare.None, BufferBytes, true))
        {
            var buffer = new byte[BufferBytes];
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, read), ct);
                hash.AppendData(buffer, 0, read);
                written += read;
                // Progress moves forward per block, so a failed attempt has already reported its
                // bytes until DownloadAsync resets done.
                advance(read);
            }
        }

        // Lower-case hex, in the same form HashFile produces.
        var actual = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        // written counts decoded bytes, so a short or overlong body fails the size test and
        // altered content fails the hash.
        if (written != file.size || actual != file.sha256)
        {
            File.Delete(temp);
            throw new InvalidDataException($"Downloaded file is corrupt: {file.path}");
        }

        // Replaces any existing target in a single move with overwrite.
        File.Move(temp, target, true);
        Remember(file, new FileInfo(target));
    }

    /// <summary>
    /// The share flags let it read a file that another process holds open for writing or deleting.
    /// </summary>
    private static string HashFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, BufferBytes);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private void Remember(ManifestFile file, FileInfo info)
    {
        // Locked because FindOutdatedAsync calls this from a pool thread. The entry pairs the
        // file's size and write time, taken after it was written or hashed, with the manifest
        // hash.
        lock (_cache)
            _cache[file.path] = new CacheEntry(info.Length, info.LastWriteTimeUtc.Ticks, file.sha256);
    }

    private void LoadCache()
    {
        try
        {
            // A missing file leaves the current cache as it is; a JSON null document becomes an
            // empty cache.
            if (File.Exists(_cachePath))
                _cache = JsonSerializer.Deserialize<Dictionary<string, CacheEntry>>(File.ReadAllText(_cachePath)) ?? [];
        }
        catch (JsonException)
        {
            // A damaged cache just means a renewed hash check until it is rewritten.
            _cache = [];
        }
    }

    private void SaveCache()
    {
        try
        {
            // Serialized with default options, so the names Size, Ticks and Sha256 round-trip
            // exactly through LoadCache.
            File.WriteAllText(_cachePath, JsonSerializer.Serialize(_cache));
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            // The next run just hashes again.
        }
    }
}
