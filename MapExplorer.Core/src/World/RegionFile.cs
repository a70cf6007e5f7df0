using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using MapExplorer.Core.Chunk;
using MapExplorer.Core.Nbt;
using static System.Buffers.Binary.BinaryPrimitives;

namespace MapExplorer.Core.World;

public static class RegionFile
{
    public static IEnumerable<ChunkData> Read(string path)
    {
        var f = File.ReadAllBytes(path);
        for (int i = 0; i < Math.Min(1024, f.Length / 4); i++)
            if ((ReadInt32BigEndian(f.AsSpan(i * 4)) >> 8) * 4096 is var o and > 0)
            {
                Stream s = new MemoryStream(f, o + 5, ReadInt32BigEndian(f.AsSpan(o)) - 1);
                s = f[o + 4] == 1 ? new GZipStream(s, CompressionMode.Decompress) : f[o + 4] == 2 ? new ZLibStream(s, CompressionMode.Decompress) : s;
                yield return new ChunkData(NbtIo.Read(new BufferedStream(s)));
            }
    }

    public static void Write(string path, IEnumerable<ChunkData> chunks)
    {
        var all = (File.Exists(path) ? Read(path) : []).ToDictionary(c => (c.ChunkX, c.ChunkZ));
        foreach (var c in chunks) all[(c.ChunkX, c.ChunkZ)] = c;
        var file = new MemoryStream();
        file.Write(new byte[8192]);
        foreach (var c in all.Values)
        {
            int at = (int)file.Length;
            file.Write([0, 0, 0, 0, 2]);
            using (var z = new ZLibStream(file, CompressionLevel.Fastest, true)) NbtIo.Write(z, c.ToNbt());
            int length = (int)file.Length - at;
            file.Write(new byte[-length & 4095]);
            WriteInt32BigEndian(file.GetBuffer().AsSpan(at), length - 4);
            WriteInt32BigEndian(file.GetBuffer().AsSpan((c.ChunkX & 31) * 4 + (c.ChunkZ & 31) * 128), at / 4096 << 8 | (length + 4095) / 4096);
        }
        File.WriteAllBytes(path, file.ToArray());
    }
}

public static class RegionLoader
{
    public static async Task<LoadResult> LoadAsync(string regionFolder, IProgress<LoadProgress>? progress = null)
    {
        var watch = Stopwatch.StartNew();
        var files = Directory.Exists(regionFolder) ? Directory.GetFiles(regionFolder, "r.*.mca") : [];
        var chunks = new ConcurrentDictionary<(int ChunkX, int ChunkZ), ChunkData>();
        int done = 0;
        await Task.Run(() => Parallel.ForEach(files, file =>
        {
            foreach (var c in RegionFile.Read(file)) chunks[(c.ChunkX, c.ChunkZ)] = c;
            progress?.Report(new LoadProgress(Interlocked.Increment(ref done), files.Length, chunks.Count, chunks));
        }));
        return new LoadResult(chunks, watch.ElapsedMilliseconds, files.Length);
    }
}
