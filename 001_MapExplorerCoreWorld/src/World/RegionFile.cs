using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using MapExplorer.Core.Chunk;
using MapExplorer.Core.Nbt;
using static System.Buffers.Binary.BinaryPrimitives;

namespace MapExplorer.Core.World;

public static class RegionFile
{
    static byte[]?[] Blobs(byte[] f) => Enumerable.Range(0, Math.Min(1024, f.Length / 4))
        .Select(i => (ReadInt32BigEndian(f.AsSpan(i * 4)) >> 8) * 4096)
        .Select(o => o == 0 ? null : f[o..(o + 4 + ReadInt32BigEndian(f.AsSpan(o)))]).ToArray();

    public static IEnumerable<ChunkData> Read(string path)
    {
        foreach (var b in Blobs(File.ReadAllBytes(path)).OfType<byte[]>())
        {
            Stream s = new MemoryStream(b, 5, b.Length - 5);
            s = b[4] == 1 ? new GZipStream(s, CompressionMode.Decompress) : b[4] == 2 ? new ZLibStream(s, CompressionMode.Decompress) : s;
            var m = new MemoryStream();
            s.CopyTo(m);
            m.Position = 0;
            yield return new ChunkData(NbtIo.Read(m));
        }
    }

    /// <summary>Replaces the given chunks in the file and keeps every other chunk.</summary>
    public static void Write(string path, IEnumerable<ChunkData> chunks)
    {
        var f = File.Exists(path) ? File.ReadAllBytes(path) : new byte[8192];
        var blobs = Blobs(f);
        foreach (var c in chunks)
        {
            var m = new MemoryStream();
            m.Write([0, 0, 0, 0, 2]);
            using (var z = new ZLibStream(m, CompressionLevel.Fastest, true)) NbtIo.Write(z, c.ToNbt());
            var b = m.ToArray();
            WriteInt32BigEndian(b, b.Length - 4);
            blobs[(c.ChunkX & 31) + (c.ChunkZ & 31) * 32] = b;
        }
        var file = new MemoryStream();
        file.Write(f, 0, 8192);
        for (int i = 0; i < 1024; i++)
        {
            var b = blobs[i] ?? [];
            int at = (int)file.Length;
            file.Write(b);
            file.Write(new byte[-b.Length & 4095]);
            WriteInt32BigEndian(file.GetBuffer().AsSpan(i * 4), b.Length == 0 ? 0 : at / 4096 << 8 | (b.Length + 4095) / 4096);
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
        var chunks = new ConcurrentDictionary<(int ChunkX, int ChunkY), ChunkData>();
        int done = 0;
        await Task.Run(() => Parallel.ForEach(files, file =>
        {
            foreach (var c in RegionFile.Read(file)) chunks[(c.ChunkX, c.ChunkZ)] = c;
            progress?.Report(new LoadProgress(Interlocked.Increment(ref done), files.Length, chunks.Count, chunks));
        }));
        return new LoadResult(chunks, watch.ElapsedMilliseconds, files.Length);
    }
}
