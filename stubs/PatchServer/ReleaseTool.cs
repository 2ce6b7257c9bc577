/*
 * Stand-in for the tool that publishes a signed release. From a folder of game files it writes a
 * channel folder as the patch server serves it: files/ with a copy of each file, chunks/<sha256>
 * with the pieces of every file larger than one chunk (cut by the launcher's own PatchChunks.Read,
 * so that the launcher finds the same pieces in its local copy), manifest.json listing each file's
 * path, size and SHA-256, and manifest.sig: base64 of an IEEE P1363 ECDSA P-256 SHA-256 signature
 * over the exact manifest bytes, made with the stand-in release key whose public half the launcher
 * embeds. The launcher update helper always ships with the release; on request the manifest also
 * carries the launcher descriptor (Launcher.exe and launcher.cfg from a given folder).
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Utilities;
using valvoVex.Patching;

namespace Stubs;

public static class ReleaseTool
{
    private const string Helper = "valvoVex_LauncherUpdate.exe";

    public static void Make(string gameDir, string channelDir, string version, int build, string notes = "",
        string? gameExe = null, string? launcherDir = null, string? keyPath = null)
    {
        gameDir = Path.GetFullPath(gameDir).TrimEnd(Path.DirectorySeparatorChar);
        Directory.CreateDirectory(Path.Combine(channelDir, "chunks"));
        var files = Directory.GetFiles(gameDir, "*", SearchOption.AllDirectories)
            .OrderBy(path => path, StringComparer.Ordinal)
            .Select(path => Publish(path, Relative(gameDir, path), channelDir, true)).ToList();
        files.Add(Publish(Path.Combine(AppContext.BaseDirectory, Helper), Helper, channelDir, true));
        var launcher = launcherDir is null ? null : new[] { "Launcher.exe", "launcher.cfg" }
            .Select(name => Publish(Path.Combine(launcherDir, name), name, channelDir, false)).ToList();

        var manifest = JsonSerializer.SerializeToUtf8Bytes(new { build, version, notes, gameExe, files, launcher },
            new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, WriteIndented = true });
        File.WriteAllBytes(Path.Combine(channelDir, "manifest.json"), manifest);
        File.WriteAllText(Path.Combine(channelDir, "manifest.sig"),
            Convert.ToBase64String(Sign(manifest, keyPath ?? Path.Combine(AppContext.BaseDirectory, "release-signing-key.pem"))));
    }

    private static string Relative(string root, string path) =>
        path.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/');

    private static Entry Publish(string source, string path, string channelDir, bool copy)
    {
        var bytes = File.ReadAllBytes(source);
        if (copy)
        {
            var target = Path.Combine(channelDir, "files", path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllBytes(target, bytes);
        }
        List<PatchChunk>? chunks = null;
        if (copy && bytes.Length > PatchChunks.Maximum)
        {
            using var stream = new MemoryStream(bytes);
            chunks = PatchChunks.Read(stream).Select(chunk =>
            {
                var hash = PatchChunks.Hash(chunk);
                File.WriteAllBytes(Path.Combine(channelDir, "chunks", hash), chunk);
                return new PatchChunk(chunk.Length, hash);
            }).ToList();
        }
        return new Entry(path, bytes.Length, PatchChunks.Hash(bytes), chunks);
    }

    private sealed record Entry(string path, long size, string sha256, List<PatchChunk>? chunks);

    /// <summary>Deterministic ECDSA (RFC 6979), so the same manifest always gets the same signature.</summary>
    public static byte[] Sign(byte[] data, string keyPath)
    {
        using var reader = File.OpenText(keyPath);
        var key = (ECPrivateKeyParameters)new PemReader(reader).ReadObject();
        var signer = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
        signer.Init(true, key);
        var rs = signer.GenerateSignature(SHA256.HashData(data));
        return [.. BigIntegers.AsUnsignedByteArray(32, rs[0]), .. BigIntegers.AsUnsignedByteArray(32, rs[1])];
    }
}
