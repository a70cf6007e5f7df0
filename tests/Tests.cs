using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia.Headless;
using MapExplorer.App.ViewModels;
using MapExplorer.Core.Nbt;
using MapExplorer.Core.World;
using MapExplorer.Rendering;
using static MapExplorer.Rendering.LayerMode;

namespace MapExplorer.Tests;

sealed class Reports : ConcurrentBag<LoadProgress>, IProgress<LoadProgress>
{
    public void Report(LoadProgress value) => Add(value);
}

/// <summary>Runs on the stand-in world, made once into a temporary folder.</summary>
public class Tests
{
    static readonly string Saves = Directory.CreateTempSubdirectory().FullName, Region = Path.Combine(Saves, "Sample", "region");
    static readonly HeadlessUnitTestSession Ui = HeadlessUnitTestSession.StartNew(typeof(App.App));
    static readonly uint Coal = BlockColors.Ores[0].Color;

    static Tests() => Process.Start("python3", [AppContext.BaseDirectory + "../../../../stubs/make-world.py", Path.Combine(Saves, "Sample")]).WaitForExit();

    static uint Color(string block) => BlockColors.Get("minecraft:" + block);

    static Task Run(Func<MainWindowViewModel, Task> test) => Ui.Dispatch(async () =>
    {
        var vm = new MainWindowViewModel { SavesFolder = Saves };
        await vm.OpenWorldCommand.ExecuteAsync("Sample");
        await test(vm);
    }, default);

    static uint Pixel(MainWindowViewModel vm, int x, int z)
    {
        using var frame = vm.Map!.Lock();
        return (uint)Marshal.ReadInt32(frame.Address, (z - vm.Top) * frame.RowBytes + (x - vm.Left) * 4);
    }

    [Fact]
    public async Task LoadsStandInOverworld()
    {
        var reports = new Reports();
        var r = await RegionLoader.LoadAsync(Region, reports);
        var c = r.Chunks[(-1, -1)];
        Assert.Equal((144, 4, 4), (r.Chunks.Count, r.RegionCount, reports.Max(p => p.LoadedRegions)));
        Assert.Equal((62, "minecraft:water", "minecraft:sand", "minecraft:desert", "minecraft:coal_ore"),
            (c.GetTopY(5, 5), c.GetBlock(5, 62, 5), c.GetBlock(5, 60, 5), c.GetBiome(5, 60, 5), c.GetBlock(2, 40, 2)));
        Assert.Empty((await RegionLoader.LoadAsync(Path.Combine(Saves, "none"))).Chunks);
    }

    [Fact]
    public async Task WrittenChunkReadsBackAndKeepsTheRest()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "r.0.0.mca");
        File.Copy(Path.Combine(Region, "r.0.0.mca"), file);
        var c = RegionFile.Read(file).First(c => (c.ChunkX, c.ChunkZ) == (0, 0));
        for (int x = 0; x < 16; x++) c.SetBlock(x, 100, 0, "minecraft:glass" + x);
        RegionFile.Write(file, [c]);
        var after = (await RegionLoader.LoadAsync(Path.GetDirectoryName(file)!)).Chunks;
        var palette = (NbtList)((NbtCompound)((NbtCompound)((NbtList)after[(0, 0)].Root["sections"])[8])["block_states"])["palette"];
        Assert.Equal(("minecraft:glass15", "minecraft:stone", "minecraft:grass_block", "false"), (after[(0, 0)].GetBlock(15, 100, 0),
            after[(0, 0)].GetBlock(0, 10, 0), after[(3, 2)].GetBlock(0, 51, 0), ((NbtCompound)palette.Cast<NbtCompound>().Single(p => p.Count > 1)["Properties"])["snowy"]));
    }

    [Fact]
    public async Task ModesAndOresColourAColumn()
    {
        var c = (await RegionLoader.LoadAsync(Region)).Chunks[(0, 0)];
        uint Pixel(LayerMode mode, int y, params string[] ores)
        {
            var pixels = new int[256];
            MapRenderer.RenderChunk(c, mode, y, ores, pixels, 16, 0, 0);
            return (uint)pixels[34];
        }
        Assert.Equal([Color("grass_block"), 0xFF595959, Color("stone"), BlockColors.Biome("minecraft:plains")], Enum.GetValues<LayerMode>().Select(m => Pixel(m, 30)));
        Assert.Equal((Coal, Coal, Color("stone"), Color("grass_block")),
            (Pixel(Surface, 0, "coal_ore"), Pixel(YSlice, 40, "coal_ore"), Pixel(YSlice, 30, "coal_ore"), Pixel(Surface, 0, "iron_ore")));
    }

    [Fact]
    public Task PicksOpensAndSwitchesDimension() => Ui.Dispatch(async () =>
    {
        var vm = new MainWindowViewModel { SavesFolder = Region };
        var status = new List<string?>();
        vm.PropertyChanged += (_, _) => status.Add(vm.Status);
        Assert.Empty(vm.Worlds);
        vm.SavesFolder = Saves;
        await vm.OpenWorldCommand.ExecuteAsync(Assert.Single(vm.Worlds));
        Assert.StartsWith("Loading 1/4 regions", status.OfType<string>().First());
        Assert.Matches(@"^144 chunks from 4 regions in \d+ ms$", vm.Status);
        Assert.Equal((AppPhase.Map, 192), (vm.Phase, vm.Map!.PixelSize.Width));
        vm.Dimension = Dimension.Nether;
        await vm.Loading;
        Assert.Equal((0, 255, "minecraft:lava"), (vm.MinY, vm.MaxY, vm.Chunks[(0, 0)].GetBlock(0, vm.TargetY(0, 0), 0)));
        Directory.Delete(Path.Combine(Saves, "Sample", "DIM1"), true);
        vm.Dimension = Dimension.End;
        await vm.Loading;
        Assert.Equal((true, null), (vm.Status!.StartsWith("No region files"), vm.Map));
    }, default);

    [Fact]
    public Task ModesSliceOresAndCursor() => Run(async vm =>
    {
        vm.SetModeCommand.Execute(YSlice);
        vm.SliceY = 1000;
        vm.IncreaseYCommand.Execute(null);
        Assert.Equal((true, true, false, 319), (vm.IsYSliceMode, vm.IsSliceControlsVisible, vm.IsSurfaceMode, vm.SliceY));
        vm.SliceY = -64;
        vm.DecreaseYCommand.Execute(null);
        Assert.Equal((-64, Color("bedrock")), (vm.SliceY, Pixel(vm, 2, 2)));
        vm.SliceY = 40;
        vm.Hover(2, 2);
        Assert.Equal((Color("coal_ore"), "X 2  Y 40  Z 2\nminecraft:coal_ore\nminecraft:plains"), (Pixel(vm, 2, 2), vm.CursorInfo));
        vm.Hover(500, 2);
        Assert.Null(vm.CursorInfo);
        vm.SetModeCommand.Execute(Surface);
        vm.ShowOres = true;
        Assert.Equal(Coal, Pixel(vm, 2, 2));
        vm.OreOptions[0].IsEnabled = false;
        Assert.Equal(Color("grass_block"), Pixel(vm, 2, 2));
    });

    [Fact]
    public Task PaintsWithBothSlotsUndoesAndRedoes() => Run(async vm =>
    {
        var e = vm.Edit;
        e.Press(10, 10, MaterialSlot.Left);
        e.Move(11, 10);
        e.Release(11, 10);
        e.Press(12, 10, MaterialSlot.Right);
        e.Release(12, 10);
        Assert.Equal([Color("stone"), Color("stone"), Color("dirt")], new[] { 10, 11, 12 }.Select(x => Pixel(vm, x, 10)));
        e.UndoCommand.Execute(null);
        Assert.Equal((Color("stone"), Color("grass_block"), true), (Pixel(vm, 11, 10), Pixel(vm, 12, 10), e.RedoCommand.CanExecute(null)));
        e.UndoCommand.Execute(null);
        Assert.Equal((Color("grass_block"), false), (Pixel(vm, 10, 10), e.UndoCommand.CanExecute(null)));
        e.RedoCommand.Execute(null);
        Assert.Equal(Color("stone"), Pixel(vm, 10, 10));
    });

    [Fact]
    public Task FillsCopiesPastesAndPicks() => Run(async vm =>
    {
        var e = vm.Edit;
        vm.SetModeCommand.Execute(YSlice);
        vm.SliceY = 40;
        foreach (var (tool, x, to) in new[] { (EditTool.Fill, 0, 0), (EditTool.Copy, 1, 3), (EditTool.Paste, 20, 20), (EditTool.Picker, 2, 2) })
        {
            e.SelectModeCommand.Execute(tool);
            e.Press(x, x, MaterialSlot.Right);
            e.Release(to, to);
        }
        Assert.Equal((Color("dirt"), Color("coal_ore"), Color("coal_ore"), Color("dirt"), "minecraft:coal_ore", true),
            (Pixel(vm, -90, 90), Pixel(vm, 2, 2), Pixel(vm, 21, 21), Pixel(vm, 22, 22), e.CurrentRightBlock, e.HasClipboard));
        e.UndoCommand.Execute(null);
        Assert.Equal((Color("dirt"), Color("dirt")), (Pixel(vm, 21, 21), Pixel(vm, 22, 22)));
        e.UndoCommand.Execute(null);
        Assert.Equal(Color("stone"), Pixel(vm, -90, 90));
    });

    [Fact]
    public Task AssignsMaterialsToSlotsAndRecent() => Run(async vm =>
    {
        var e = vm.Edit;
        e.MaterialSearchText = "DIAMOND";
        var diamond = Assert.Single(e.FilteredMaterials);
        e.SelectRightSlotCommand.Execute(null);
        diamond.PickCommand.Execute(diamond.Label);
        e.SelectLeftSlotCommand.Execute(null);
        e.PickCommand.Execute("minecraft:sand");
        e.PickCommand.Execute(diamond.Label);
        e.MaterialSearchText = "";
        Assert.Equal((diamond.Label, diamond.Label, true, vm.Materials.Length), (e.CurrentPaintBlock, e.CurrentRightBlock, e.IsLeftSelecting, e.FilteredMaterials.Length));
        Assert.Equal([diamond.Label, "minecraft:sand"], e.RecentMaterials.Select(m => m.Label));
        Assert.Contains("minecraft:cobblestone", vm.Materials);
    });

    [Fact]
    public Task SavesChangedChunksIntoTheirRegions() => Run(async vm =>
    {
        await vm.Edit.SaveCommand.ExecuteAsync(null);
        Assert.Equal("No changes to save", vm.Edit.SaveStatus);
        vm.Edit.Press(-40, -40, MaterialSlot.Left);
        vm.Edit.Move(-39, -40);
        vm.Edit.Move(40, -40);
        vm.Edit.Release(40, -40);
        await vm.Edit.SaveCommand.ExecuteAsync(null);
        Assert.Equal(("Saved 2 chunks in 2 region files", 2), (vm.Edit.SaveStatus, vm.Edit.SaveChunk));
        await vm.OpenWorldCommand.ExecuteAsync("Sample");
        Assert.Equal(["minecraft:stone", "minecraft:stone", "minecraft:sand"], new[] { -40, 40, -38 }.Select(x => vm.ChunkAt(x, -40)!.GetBlock(x & 15, vm.TargetY(x, -40), 8)));
    });
}
