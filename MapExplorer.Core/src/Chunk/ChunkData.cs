using MapExplorer.Core.Nbt;

namespace MapExplorer.Core.Chunk;

public sealed class ChunkData
{
    sealed record Section(NbtCompound States, NbtList Palette, int[] Blocks, string[] Biomes);

    readonly Dictionary<int, Section> _sections = [];

    public ChunkData(NbtCompound root)
    {
        Root = root;
        ChunkX = (int)root["xPos"];
        ChunkZ = (int)root["zPos"];
        foreach (NbtCompound t in (NbtList)root["sections"])
            if (t.GetValueOrDefault("block_states") is NbtCompound st && t["biomes"] is NbtCompound bio)
            {
                var palette = (NbtList)st["palette"];
                var biomes = ((NbtList)bio["palette"]).Cast<string>().ToArray();
                _sections[(sbyte)t["Y"]] = new(st, palette, Unpack(st, 4096, Math.Max(4, Bits(palette.Count))),
                    Unpack(bio, 64, Bits(biomes.Length)).Select(i => biomes[i]).ToArray());
            }
        MinY = _sections.Keys.DefaultIfEmpty().Min() * 16;
        MaxY = _sections.Keys.DefaultIfEmpty(-1).Max() * 16 + 15;
    }

    public NbtCompound Root { get; }
    public int ChunkX { get; }
    public int ChunkZ { get; }
    public int MinY { get; }
    public int MaxY { get; }
    public bool IsDirty { get; set; }
    public IEnumerable<string> BlockNames => _sections.Values.SelectMany(s => s.Palette).Select(Name).Distinct();

    public static bool IsAir(string name) => name is "minecraft:air" or "minecraft:cave_air" or "minecraft:void_air";

    static string Name(object entry) => (string)((NbtCompound)entry)["Name"];

    Section? At(int y) => _sections.GetValueOrDefault(y >> 4);

    public string GetBlock(int x, int y, int z) => At(y) is { } s ? Name(s.Palette[s.Blocks[(y & 15) * 256 + z * 16 + x]]) : "minecraft:air";

    public void SetBlock(int x, int y, int z, string name)
    {
        if (At(y) is not { } s) return;
        int p = s.Palette.FindIndex(e => Name(e) == name);
        if (p < 0) s.Palette.Add(new NbtCompound { ["Name"] = name });
        s.Blocks[(y & 15) * 256 + z * 16 + x] = p < 0 ? s.Palette.Count - 1 : p;
        IsDirty = true;
    }

    public string GetBiome(int x, int y, int z) => At(y)?.Biomes[(y & 15) / 4 * 16 + z / 4 * 4 + x / 4] ?? "";

    public int GetTopY(int x, int z)
    {
        for (int y = MaxY; y >= MinY; y--)
            if (At(y) is not { } s || s.Palette.All(p => IsAir(Name(p)))) y &= ~15;
            else if (!IsAir(GetBlock(x, y, z))) return y;
        return MinY - 1;
    }

    public NbtCompound ToNbt()
    {
        foreach (var s in _sections.Values)
            if (s.Palette.Count > 1) s.States["data"] = Pack(s.Blocks, Math.Max(4, Bits(s.Palette.Count)));
        return Root;
    }

    static int Bits(int count) => (int)Math.Ceiling(Math.Log2(count));

    static int[] Unpack(NbtCompound c, int n, int bits)
    {
        var v = new int[n];
        if (c.TryGetValue("data", out var d) && bits > 0)
            for (int i = 0, per = 64 / bits; i < n; i++)
                v[i] = (int)((ulong)((long[])d)[i / per] >> i % per * bits & (1UL << bits) - 1);
        return v;
    }

    static long[] Pack(int[] v, int bits)
    {
        var a = new long[(v.Length + 64 / bits - 1) / (64 / bits)];
        for (int i = 0; i < v.Length; i++) a[i / (64 / bits)] |= (long)v[i] << i % (64 / bits) * bits;
        return a;
    }
}
