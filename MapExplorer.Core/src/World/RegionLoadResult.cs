using System.Collections.Concurrent;
using MapExplorer.Core.Chunk;

namespace MapExplorer.Core.World;

/// <summary>
///     Result of loading all chunks from region files.
/// </summary>
/// <param name="Chunks">Dictionary keyed by (chunkX, chunkZ) containing all loaded chunks.</param>
/// <param name="ElapsedMs">Total time taken to load all chunks in milliseconds.</param>
/// <param name="RegionCount">Total number of region files processed.</param>
public sealed record LoadResult(
    ConcurrentDictionary<(int ChunkX, int ChunkZ), ChunkData> Chunks,
    long ElapsedMs,
    int RegionCount
);

/// <summary>
///     Represents progress information during chunk loading.
/// </summary>
/// <param name="LoadedRegions">Number of regions that have been loaded so far.</param>
/// <param name="TotalRegions">Total number of regions to load.</param>
/// <param name="LoadedChunks">Number of chunks that have been loaded so far.</param>
/// <param name="Chunks">Partially loaded chunks dictionary (may be incomplete during loading).</param>
public sealed record LoadProgress(
    int LoadedRegions,
    int TotalRegions,
    int LoadedChunks,
    ConcurrentDictionary<(int ChunkX, int ChunkZ), ChunkData> Chunks
);
