using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia.Headless;
using MapExplorer.App.ViewModels;
using MapExplorer.Core.Nbt;
using MapExplorer.Core.World;
using MapExplorer.Rendering;
using static MapExplorer.Rendering.LayerMode;

namespace MapExplorer.Tests;

public class Tests
{
    static readonly string Saves = Directory.CreateTempSubdirectory().FullName, Region = Saves + "/Sample/region";
    static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(App.App));
    static readonly uint Coal = BlockColors.Ores[0].Color, Stone = Color("stone"), Grass = Color("grass_block"), Dirt = Color("dirt");

    static Tests() => Process.Start("python3", [AppContext.BaseDirectory + "../../../../stubs/make-world.py", Saves + "/Sample"]).WaitForExit();

    static uint Color(string block) => BlockColors.Get("minecraft:" + block);

    static Task Run(Func<MainWindowViewModel, Task> test) => Session.Dispatch(async () =>
    {
        await test(new MainWindowViewModel { SavesFolder = Saves });
        return 0;
    }, default);

    static uint Pixel(MainWindowViewModel vm, int x, int z)
    {
        using var frame = vm.Map!.Lock();
        return (uint)Marshal.ReadInt32(frame.Address, (z - vm.Top) * frame.RowBytes + (x - vm.Left) * 4);
    }

    [Fact]
    public Task LoadsTheOverworld() => Run(async _ =>
    {
        var reports = new List<LoadProgress>();
        var r = await RegionLoader.LoadAsync(Region, new Progress<LoadProgress>(reports.Add));
        var c = r.Chunks[(-1, -1)];
        Assert.Equal((144, 4, 4, 62, "minecraft:water", "minecraft:sand", "minecraft:desert", 0), (r.Chunks.Count, r.RegionCount, reports.Max(p => p.LoadedRegions),
            c.GetTopY(5, 5), c.GetBlock(5, 62, 5), c.GetBlock(5, 60, 5), c.GetBiome(5, 60, 5), (await RegionLoader.LoadAsync(Saves)).Chunks.Count));
    });

    [Fact]
    public void WritesAChunkAndKeepsTheRest()
    {
        var file = Directory.CreateTempSubdirectory().FullName + "/r.0.0.mca";
        File.Copy(Region + "/r.0.0.mca", file);
        var c = RegionFile.Read(file).First();
        for (int x = 0; x < 16; x++) c.SetBlock(x, 100, 0, "glass" + x);
        RegionFile.Write(file, [c]);
        var after = RegionFile.Read(file).ToArray();
        var palette = (NbtList)((NbtCompound)((NbtCompound)((NbtList)after[0].Root["sections"])[8])["block_states"])["palette"];
        Assert.Equal(("glass15", "minecraft:stone", "minecraft:grass_block", "false"), (after[0].GetBlock(15, 100, 0), after[0].GetBlock(0, 10, 0),
            after[^1].GetBlock(0, 65, 0), ((NbtCompound)palette.Cast<NbtCompound>().Single(p => p.Count > 1)["Properties"])["snowy"]));
    }

    [Fact]
    public Task OpensAWorldAndShowsItsLayers() => Run(async vm =>
    {
        vm.SavesFolder = Region;
        Assert.Empty(vm.Worlds);
        vm.SavesFolder = Saves;
        var status = new List<string?>();
        vm.PropertyChanged += (_, _) => status.Add(vm.Status);
        await vm.OpenWorldCommand.ExecuteAsync(Assert.Single(vm.Worlds));
        Assert.StartsWith("Loading 1/4 regions", status.First(s => s != null));
        Assert.Matches(@"^144 chunks from 4 regions in \d+ ms$", vm.Status);
        vm.SliceY = 30;
        Assert.Equal([Grass, 0xFF595959, Stone, BlockColors.Biome("minecraft:plains")], Enum.GetValues<LayerMode>().Select(m =>
        {
            vm.SetModeCommand.Execute(m);
            return Pixel(vm, 2, 2);
        }));
        vm.SetModeCommand.Execute(YSlice);
        vm.SliceY = 1000;
        vm.IncreaseYCommand.Execute(null);
        vm.ShowOres = vm.IsSliceControlsVisible;
        Assert.Equal(319, vm.SliceY);
        vm.SliceY = 40;
        vm.Hover(2, 2);
        Assert.Equal((Coal, Stone, "X 2  Y 40  Z 2\nminecraft:coal_ore\nminecraft:plains"), (Pixel(vm, 2, 2), Pixel(vm, 4, 4), vm.CursorInfo));
        vm.Hover(500, 2);
        vm.SetModeCommand.Execute(Surface);
        Assert.Equal((null, Coal, BlockColors.Ores[1].Color), (vm.CursorInfo, Pixel(vm, 2, 2), Pixel(vm, 4, 4)));
        vm.OreOptions[0].IsEnabled = false;
        Assert.Equal(Grass, Pixel(vm, 2, 2));
        vm.Dimension = Dimension.Nether;
        await vm.Loading;
        vm.SliceY = -64;
        vm.DecreaseYCommand.Execute(null);
        Assert.Equal((0, 32, "minecraft:lava"), (vm.SliceY, vm.Map!.PixelSize.Width, vm.Chunks[(0, 0)].GetBlock(0, vm.TargetY(0, 0), 0)));
        Directory.Delete(Saves + "/Sample/DIM1", true);
        vm.Dimension = Dimension.End;
        await vm.Loading;
        Assert.Equal((true, null), (vm.Status!.StartsWith("No region files"), vm.Map));
    });

    [Fact]
    public Task EditsWithToolsAndMaterials() => Run(async vm =>
    {
        var e = vm.Edit;
        await vm.OpenWorldCommand.ExecuteAsync("Sample");
        vm.SetModeCommand.Execute(YSlice);
        vm.SliceY = 40;
        foreach (var (tool, x, to) in new[] { (EditTool.Fill, 0, 0), (EditTool.Copy, 1, 3), (EditTool.Paste, 20, 20), (EditTool.Picker, 2, 2) })
        {
            e.SelectModeCommand.Execute(tool);
            e.Press(x, x, MaterialSlot.Right);
            e.Release(to, to);
        }
        Assert.Equal((Dirt, Color("coal_ore"), Dirt, "minecraft:coal_ore"), (Pixel(vm, -90, 90), Pixel(vm, 21, 21), Pixel(vm, 22, 22), e.CurrentRightBlock));
        e.UndoCommand.Execute(null);
        e.UndoCommand.Execute(null);
        Assert.Equal((Stone, Stone), (Pixel(vm, 21, 21), Pixel(vm, -90, 90)));
        e.MaterialSearchText = "DIAMOND";
        var diamond = Assert.Single(e.FilteredMaterials).Label;
        e.PickCommand.Execute("minecraft:sand");
        e.PickCommand.Execute(diamond);
        e.SelectRightSlotCommand.Execute(null);
        e.PickCommand.Execute("minecraft:sand");
        e.MaterialSearchText = "";
        Assert.Equal((diamond, "minecraft:sand", vm.Materials.Length), (e.CurrentPaintBlock, e.CurrentRightBlock, e.FilteredMaterials.Length));
        Assert.Equal(["minecraft:sand", diamond], e.RecentMaterials.Select(m => m.Label));
    });

    [Fact]
    public Task PaintsUndoesRedoesAndSaves() => Run(async vm =>
    {
        var e = vm.Edit;
        await vm.OpenWorldCommand.ExecuteAsync("Sample");
        await e.SaveCommand.ExecuteAsync(null);
        Assert.Equal("No changes to save", e.SaveStatus);
        e.Press(-40, -40, MaterialSlot.Left);
        e.Move(-39, -40);
        e.Release(-39, -40);
        e.Press(40, -40, MaterialSlot.Right);
        e.Release(40, -40);
        e.UndoCommand.Execute(null);
        e.UndoCommand.Execute(null);
        Assert.Equal((Color("water"), false), (Pixel(vm, 40, -40), e.UndoCommand.CanExecute(null)));
        e.RedoCommand.Execute(null);
        e.RedoCommand.Execute(null);
        Assert.Equal([Stone, Stone, Dirt], new[] { -40, -39, 40 }.Select(x => Pixel(vm, x, -40)));
        Assert.False(e.RedoCommand.CanExecute(null));
        await e.SaveCommand.ExecuteAsync(null);
        Assert.Equal(("Saved 2 chunks in 2 region files", 2), (e.SaveStatus, e.SaveChunk));
        await vm.OpenWorldCommand.ExecuteAsync("Sample");
        Assert.Equal(["minecraft:stone", "minecraft:sand", "minecraft:dirt"], new[] { -40, -38, 40 }.Select(x => vm.ChunkAt(x, -40)!.GetBlock(x & 15, vm.TargetY(x, -40), 8)));
    });
}
