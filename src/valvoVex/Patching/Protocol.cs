/*
 * Cuts files into content-defined chunks of at most 1 MiB with a gear rolling hash, also cutting
 * at entry edges when the file has a recognised pack layout, and names each chunk by its SHA-256.
 * Index maps the chunks of an existing file to their offsets. Validate checks a chunk list against
 * the expected file size. ReconstructAsync rebuilds the file at a temporary path, copying chunks
 * found locally and downloading the rest with up to 16 downloads running ahead. PatchEndpoint
 * fills in a blank update server address and ends every address with a slash.
 */
using System.Security.Cryptography;
using System.Text;

namespace valvoVex.Patching;

public static class PatchChunks
{
    /// <summary>
    /// Largest chunk Read emits; Validate and the pack name-length check also use it as a cap.
    /// </summary>
    public const int Maximum = 1024 * 1024;
    /// <summary>
    /// Most remote fetches kept running ahead of the chunk being written; chunks copied locally
    /// take no slot.
    /// </summary>
    private const int ParallelFetches = 16;
    /// <summary>
    /// Per-byte table for the rolling hash, built once from Gear.
    /// </summary>
    private static readonly ulong[] Gears = Enumerable.Range(0, 256).Select(i => Gear((byte)i)).ToArray();

    /// <summary>
    /// Accepts only 64 lowercase hex digits, the form Hash produces.
    /// </summary>
    public static bool ValidHash(string value) => value.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    public static IEnumerable<byte[]> Read(Stream stream)
    {
        long[]? boundaries = PackBoundaries(stream);
        // A non-seekable stream has no known length, so reading goes on until Read returns 0.
        long remaining = stream.CanSeek ? stream.Length - stream.Position : long.MaxValue;
        int boundary = 0;
        byte[] chunk = new byte[Maximum];
        byte[] buffer = new byte[64 * 1024];
        int count = 0;
        ulong rolling = 0;

        while (remaining > 0)
        {
            // With no pack boundaries the rest of the stream is one segment; otherwise reading
            // stops at the next boundary, and the last boundary is stream.Length.
            long segment = boundaries == null ? remaining : boundaries[boundary++] - stream.Position;
            while (segment > 0)
            {
                int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, segment));
                if (read == 0)
                {
                    // A seekable stream that ends before its reported length is treated as
                    // truncated.
                    if (stream.CanSeek) throw new EndOfStreamException();
                    remaining = 0;
                    break;
                }

                segment -= read;
                remaining -= read;
                for (int i = 0; i < read; i++)
                {
                    byte value = buffer[i];
                    chunk[count++] = value;
                    rolling = (rolling << 1) + Gears[value];
                    // A cut needs at least 64 KiB, then comes where the low 18 hash bits are zero
                    // or at 1 MiB; 2.5 MiB with no zero match gives 1 MiB, 1 MiB, then 0.5 MiB at
                    // segment end.
                    if (count >= 64 * 1024 && ((rolling & ((1u << 18) - 1)) == 0 || count >= Maximum))
                    {
                        yield return chunk.AsSpan(0, count).ToArray();
                        count = 0;
                        rolling = 0;
                    }
                }
            }

            // Each segment end forces a cut, so no chunk straddles a pack boundary, and such
            // chunks can be under 64 KiB.
            if (count > 0) yield return chunk.AsSpan(0, count).ToArray();
            count = 0;
            rolling = 0;
        }
    }

    /// <summary>
    /// Returns sorted absolute cut offsets for a recognised pack file, or null otherwise; the
    /// finally block always puts Position back to 0.
    /// </summary>
    private static long[]? PackBoundaries(Stream stream)
    {
        if (!stream.CanSeek || stream.Position != 0 || stream.Length < 112) return null;
        try
        {
            using var reader = new BinaryReader(stream, Encoding.UTF8, true);
            if (reader.ReadUInt32() != 0x43504447 || reader.ReadUInt32() != 4)
                return null;
            // Jumps to a flags word; a set low bit means the file is chunked without boundaries.
            stream.Position = 20;
            if ((reader.ReadUInt32() & 1) != 0)
                return null;

            ulong body = reader.ReadUInt64();
            ulong footer = reader.ReadUInt64();
            // Body must start at or after offset 40, before the footer, and the footer must lie
            // inside the file.
            if (body < 40 || body >= footer || footer >= (ulong)stream.Length) return null;
            stream.Position = (long)footer;
            uint count = reader.ReadUInt32();
            // Each entry takes at least 40 bytes (4 + 8 + 8 + 20 with an empty name), which bounds
            // the count by the bytes left.
            if (count > 1_000_000 || count > (stream.Length - stream.Position) / 40) return null;

            var offsets = new SortedSet<long> { (long)body, (long)footer, stream.Length };
            for (uint i = 0; i < count; i++)
            {
                uint nameSize = reader.ReadUInt32();
                // The offset, size and 20 skipped bytes (36 in all) must still fit after the name.
                if (nameSize > Maximum || nameSize > stream.Length - stream.Position - 36) return null;
                stream.Position += nameSize;
                ulong offset = reader.ReadUInt64();
                ulong size = reader.ReadUInt64();
                stream.Position += 20;
                // Offsets are relative to body and must end by footer; comparing in two steps
                // keeps the unsigned sums from wrapping.
                if (offset > footer - body || size > footer - body - offset) return null;
                offsets.Add((long)(body + offset));
                offsets.Add((long)(body + offset + size));
            }
            return offsets.Where(offset => offset > 0).ToArray();
        }
        catch (Exception e) when (e is EndOfStreamException or IOException or OverflowException)
        {
            return null;
        }
        finally
        {
            stream.Position = 0;
        }
    }

    private static ulong Gear(byte value)
    {
        ulong result = unchecked(value + 0x9E3779B97F4A7C15);
        result = unchecked((result ^ (result >> 30)) * 0xBF58476D1CE4E5B9);
        result = unchecked((result ^ (result >> 27)) * 0x94D049BB133111EB);
        return unchecked(result ^ (result >> 31));
    }

    public static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// A missing file gives an empty index; a repeated chunk keeps its first offset.
    /// </summary>
    public static Dictionary<string, LocalChunk> Index(string path, CancellationToken ct)
    {
        var result = new Dictionary<string, LocalChunk>(StringComparer.Ordinal);
        if (!File.Exists(path)) return result;
        using var stream = File.OpenRead(path);
        long offset = 0;
        foreach (byte[] bytes in Read(stream))
        {
            ct.ThrowIfCancellationRequested();
            result.TryAdd(Hash(bytes), new LocalChunk(offset, bytes.Length));
            offset += bytes.Length;
        }
        return result;
    }

    public static void Validate(long size, IReadOnlyList<PatchChunk> chunks)
    {
        long total = 0;
        foreach (var chunk in chunks)
        {
            if (chunk.size <= 0 || chunk.size > Maximum || !ValidHash(chunk.sha256)) throw new InvalidDataException("Invalid patch chunk.");
            // checked turns an overflowing total into an OverflowException.
            total = checked(total + chunk.size);
        }
        if (total != size) throw new InvalidDataException("Patch chunk size mismatch.");
    }

    /// <summary>
    /// Writes chunks to temp strictly in list order; advance is told only about bytes fetched
    /// remotely.
    /// </summary>
    public static async Task ReconstructAsync(string target, string temp, IReadOnlyList<PatchChunk> chunks, Func<PatchChunk, CancellationToken, Task<byte[]>> fetch, Action<long> advance, CancellationToken ct, Dictionary<string, LocalChunk>? localIndex = null, string? sourcePath = null)
    {
        sourcePath ??= target;
        // When no index is passed, the source file is indexed on the thread pool.
        localIndex ??= await Task.Run(() => Index(sourcePath, ct), ct);
        using var original = File.Exists(sourcePath) ? File.OpenRead(sourcePath) : null;
        using var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true);
        // stop lets the finally block cancel prefetches when the loop exits, even by exception.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var fetches = new Dictionary<int, Task<byte[]>>();
        int next = 0;
        try
        {
            for (int current = 0; current < chunks.Count; current++)
            {
                ct.ThrowIfCancellationRequested();
                while (next < chunks.Count && fetches.Count < ParallelFetches)
                {
                    if (!LocalAvailable(chunks[next])) fetches.Add(next, fetch(chunks[next], stop.Token));
                    next++;
                }

                var chunk = chunks[current];
                byte[] bytes;
                // A chunk not in fetches was judged available locally when it was scheduled.
                if (fetches.Remove(current, out Task<byte[]>? remote))
                {
                    bytes = await remote;
                    advance(bytes.Length);
                }
                else
                {
                    var local = localIndex[chunk.sha256];
                    bytes = new byte[local.Size];
                    original!.Position = local.Offset;
                    await original.ReadExactlyAsync(bytes, ct);
                    if (Hash(bytes) != chunk.sha256)
                    {
                        // A local copy whose hash differs is fetched on the spot with ct, outside
                        // the prefetch window.
                        bytes = await fetch(chunk, ct);
                        advance(bytes.Length);
                    }
                }

                // Every chunk, local or remote, is checked for length and hash before it is
                // written.
                if (bytes.Length != chunk.size || Hash(bytes) != chunk.sha256) throw new InvalidDataException("Downloaded patch chunk is corrupt.");
                await output.WriteAsync(bytes, ct);
            }
        }
        finally
        {
            stop.Cancel();
            // Waits for cancelled prefetches so none outlive the method; their exceptions are
            // discarded.
            try { await Task.WhenAll(fetches.Values); } catch { }
        }

        // Local copying needs the source open and an indexed chunk with the same hash and size.
        bool LocalAvailable(PatchChunk chunk) => original != null && localIndex.TryGetValue(chunk.sha256, out var local) && local.Size == chunk.size;
    }
}

public static class PatchEndpoint
{
    public const string Live = "http://patch.updates.example:18080/";

    public static string Normalize(string? value)
    {
        // Blank or whitespace input falls back to Live.
        string result = string.IsNullOrWhiteSpace(value) ? Live : value.Trim();
        // Only the known host or address on port 18080, with path /next and no query or fragment,
        // has its path reset to root.
        if (Uri.TryCreate(result, UriKind.Absolute, out Uri? uri) && uri.Scheme is "http" or "https" && uri.Port == 18080 &&
            (uri.Host.Equals("patch.updates.example", StringComparison.OrdinalIgnoreCase) || uri.Host == "203.0.113.10") &&
            uri.AbsolutePath.TrimEnd('/') == "/next" && uri.Query.Length == 0 && uri.Fragment.Length == 0)
            result = new UriBuilder(uri) { Path = "/" }.Uri.AbsoluteUri;
        return result.EndsWith('/') ? result : result + '/';
    }
}
