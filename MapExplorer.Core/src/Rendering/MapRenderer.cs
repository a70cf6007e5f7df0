using MapExplorer.Core.Chunk;

namespace MapExplorer.Rendering;

public enum LayerMode { Surface, Heightmap, YSlice, Biome }

public static class BlockColors
{
    static readonly Dictionary<string, uint> Blocks = new()
    {
        ["air"] = 0xFF101018, ["stone"] = 0xFF7D7D7D, ["deepslate"] = 0xFF4D4D55, ["bedrock"] = 0xFF2E2E2E, ["dirt"] = 0xFF86603E,
        ["grass_block"] = 0xFF5D9B3A, ["sand"] = 0xFFDBD3A0, ["water"] = 0xFF3F6FE0, ["lava"] = 0xFFE0641A,
        ["netherrack"] = 0xFF6F3535, ["end_stone"] = 0xFFDBDE9E,
    };

    static readonly Dictionary<string, uint> Biomes = new() { ["plains"] = 0xFF8DB360, ["desert"] = 0xFFFA9418 };

    public static readonly (string Name, string Suffix, uint Color)[] Ores =
    [
        ("Coal", "coal_ore", 0xFF202020), ("Iron", "iron_ore", 0xFFD8AF93), ("Copper", "copper_ore", 0xFFE0804C),
        ("Gold", "gold_ore", 0xFFFCEE4B), ("Redstone", "redstone_ore", 0xFFFF0000), ("Lapis", "lapis_ore", 0xFF1E4FC8),
        ("Diamond", "diamond_ore", 0xFF5DECF5), ("Emerald", "emerald_ore", 0xFF17DD62),
        ("Quartz", "quartz_ore", 0xFFEAE4DC), ("Ancient Debris", "ancient_debris", 0xFF8E5F4B),
    ];

    public static IEnumerable<string> Names => Blocks.Keys.Select(k => "minecraft:" + k);

    public static uint Get(string block) => Find(Blocks, block);

    public static uint Biome(string biome) => Find(Biomes, biome);

    static uint Find(Dictionary<string, uint> table, string name)
    {
        if (table.TryGetValue(name.Replace("minecraft:", ""), out var c)) return c;
        uint h = 2166136261;
        foreach (var ch in name) h = (h ^ ch) * 16777619;
        return 0xFF000000 | h;
    }
}

public static class MapRenderer
{
    public static void RenderChunk(ChunkData c, LayerMode mode, int sliceY, IReadOnlyCollection<string> oreSuffixes,
        int[] pixels, int width, int left, int top)
    {
        var ores = new Dictionary<string, uint>();
        foreach (var o in BlockColors.Ores.Where(o => oreSuffixes.Contains(o.Suffix)))
            foreach (var n in c.BlockNames.Where(n => n.EndsWith(o.Suffix, StringComparison.Ordinal))) ores[n] = o.Color;
        for (int i = 0; i < 256; i++)
        {
            int x = i & 15, z = i >> 4, y = c.GetTopY(x, z), bottom = mode == LayerMode.YSlice ? sliceY : c.MinY;
            uint color = mode switch
            {
                LayerMode.Heightmap => 0xFF000000 | 0x10101u * (uint)Math.Clamp((y - c.MinY) * 255 / (c.MaxY - c.MinY), 0, 255),
                LayerMode.YSlice => BlockColors.Get(c.GetBlock(x, sliceY, z)),
                LayerMode.Biome => BlockColors.Biome(c.GetBiome(x, y, z)),
                _ => BlockColors.Get(c.GetBlock(x, y, z)),
            };
            for (y = mode == LayerMode.YSlice ? sliceY : y; ores.Count > 0 && y >= bottom; y--)
                if (ores.TryGetValue(c.GetBlock(x, y, z), out var ore))
                {
                    color = ore;
                    break;
                }
            pixels[(c.ChunkZ * 16 + z - top) * width + c.ChunkX * 16 + x - left] = (int)color;
        }
    }
}
