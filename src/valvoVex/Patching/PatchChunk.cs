/*
 * Records holding a patch chunk's size and hash, and a local chunk's offset and size.
 */
namespace valvoVex.Patching;

public sealed record PatchChunk(int size, string sha256);

public sealed record LocalChunk(long Offset, int Size);
