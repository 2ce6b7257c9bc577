/*
 * Describes one file in a patch manifest: path, size, SHA-256 hash and optional chunks.
 */
using valvoVex.Patching;

namespace elreLix.Launcher;

internal sealed record ManifestFile(string path, long size, string sha256,
    List<PatchChunk>? chunks = null);
