/*
 * End-to-end checks that drive the view models on a headless Avalonia session against a sample
 * world generated into a temporary saves folder. Run opens that world before each body, and Pixel
 * reads the rendered bitmap at world block coordinates, so assertions check colors, status text
 * and chunk contents after each command.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Headless;
using MapExplorer.App.ViewModels;
using MapExplorer.Rendering;
using static MapExplorer.Rendering.LayerMode;

namespace MapExplorer.Tests;

public class Tests
{
    /// <summary>
    /// Shared by both tests; the world lives in its Sample subfolder.
    /// </summary>
    static readonly string Saves = Directory.CreateTempSubdirectory().FullName;
    static HeadlessUnitTestSession Session;
    static readonly uint Coal = BlockColors.Ores[0].Color, Stone = Color("stone"), Grass = Color("grass_block"), Dirt = Color("dirt");

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App.App>().UseSkia().UseHeadless(new() { UseHeadlessDrawing = false });

    /// <summary>
    /// Runs a Python script with the world folder as argument and waits for it to exit before any
    /// test.
    /// </summary>
    static Tests() => Process.Start("python3", [AppContext.BaseDirectory + "../../../../stubs/make-world.py", Saves + "/Sample"]).WaitForExit();

    static uint Color(string block) => BlockColors.Get("minecraft:" + block);

    /// <summary>
    /// Starts one headless session lazily and runs each body on its UI thread.
    /// </summary>
    static Task Run(Func<MainWindowViewModel, EditViewModel, Task> test) => (Session ??= HeadlessUnitTestSession.StartNew(typeof(Tests))).Dispatch(async () =>
    {
        var vm = new MainWindowViewModel { SavesFolder = Saves + "/Sample" };
        // The world folder itself has no subfolder with level.dat, so no worlds; its parent lists
        // exactly one.
        Assert.Empty(vm.Worlds);
        vm.SavesFolder = Saves;
        await vm.OpenWorldCommand.ExecuteAsync(Assert.Single(vm.Worlds));
        await test(vm, vm.Edit);
        return 0;
    }, default);

    static uint Pixel(MainWindowViewModel vm, int x, int z)
    {
        using var frame = vm.Map!.Lock();
        // Uses the locked frame's row stride and 4 bytes per pixel, shifted by the map's corner.
        return (uint)Marshal.ReadInt32(frame.Address, (z - vm.Top) * frame.RowBytes + (x - vm.Left) * 4);
    }

    /// <summary>
    /// Covers loading, each layer mode at one pixel, slice clamping, ore overlay and hover text,
    /// then the other two dimensions.
    /// </summary>
    [Fact]
    public Task ShowsTheLayersOfEachDimension() => Run(async (vm, _) =>
    {
        Assert.Matches(@"^144 chunks from 4 regions in \d+ ms$", vm.Status);
        vm.SliceY = 30;
        Assert.Equal([Grass, 0xFF595959, Stone, BlockColors.Biome("minecraft:plains")], Enum.GetValues<LayerMode>().Select(m =>
        {
            vm.SetModeCommand.Execute(m);
            return Pixel(vm, 2, 2);
        }));
        vm.SetModeCommand.Execute(YSlice);
        vm.SliceY = 1000;
        // 1000 clamps to the top height 319, and increasing stays there.
        vm.IncreaseYCommand.Execute(null);
        Assert.Equal((true, 319), (vm.IsSliceControlsVisible, vm.SliceY));
        vm.SliceY = 40;
        vm.ShowOres = true;
        vm.Hover(-14, -14);
        Assert.Equal((Coal, Stone, "X -14  Y 40  Z -14\nminecraft:coal_ore\nminecraft:desert"), (Pixel(vm, 2, 2), Pixel(vm, 4, 4), vm.CursorInfo));
        vm.Hover(500, 2);
        vm.SetModeCommand.Execute(Surface);
        // Coal still shows, found by scanning down from the surface.
        vm.OreOptions[1].IsEnabled = false;
        Assert.Equal((null, Coal, Grass), (vm.CursorInfo, Pixel(vm, 2, 2), Pixel(vm, 4, 4)));
        vm.Dimension = Dimension.Nether;
        await vm.Loading!;
        vm.DecreaseYCommand.Execute(null);
        Assert.Equal((0, "minecraft:lava"), (vm.MinY, vm.Chunks[(0, 0)].GetBlock(0, vm.TargetY(0, 0), 0)));
        // Without the End region folder the next load finds no files and leaves no map.
        Directory.Delete(Saves + "/Sample/DIM1", true);
        vm.Dimension = Dimension.End;
        await vm.Loading!;
        Assert.Equal((true, null), (vm.Status!.StartsWith("No region files"), vm.Map));
    });

    [Fact]
    public Task EditsUndoesAndSaves() => Run(async (vm, e) =>
    {
        // Each click is one full gesture: press, move and release at diagonal coordinates.
        void Click(EditTool tool, int x, int to, MaterialSlot slot = MaterialSlot.Right)
        {
            e.SelectModeCommand.Execute(tool);
            e.Press(x, x, slot);
            e.Move(to, to);
            e.Release(to, to);
        }
        await e.SaveCommand.ExecuteAsync(null);
        Assert.Equal("No changes to save", e.SaveStatus);
        Click(EditTool.Paint, -40, -37, MaterialSlot.Left);
        Click(EditTool.Paint, 40, 40);
        e.UndoCommand.Execute(null);
        e.UndoCommand.Execute(null);
        // Both strokes undone: the left one had painted over sand, and no undo remains.
        Assert.Equal((Color("sand"), false), (Pixel(vm, -38, -38), e.UndoCommand.CanExecute(null)));
        e.RedoCommand.Execute(null);
        e.RedoCommand.Execute(null);
        Assert.Equal((Stone, Dirt, false), (Pixel(vm, -38, -38), Pixel(vm, 40, 40), e.RedoCommand.CanExecute(null)));
        await e.SaveCommand.ExecuteAsync(null);
        // The two strokes lie in chunks of different regions.
        Assert.Equal(("Saved 2 chunks in 2 region files", 2), (e.SaveStatus, e.SaveChunk));
        // Reopening rereads the files, so the colors show what was saved.
        await vm.OpenWorldCommand.ExecuteAsync("Sample");
        Assert.Equal((Stone, Dirt, Grass), (Pixel(vm, -38, -38), Pixel(vm, 40, 40), Pixel(vm, 20, 20)));
        vm.SetModeCommand.Execute(YSlice);
        vm.SliceY = 40;
        // At slice 40: fill from (0,0) with dirt, copy (1,1) to (3,3), paste at (20,20), pick the
        // block at (2,2).
        Click(EditTool.Fill, 0, 0);
        Click(EditTool.Copy, 1, 3);
        Click(EditTool.Paste, 20, 20);
        Click(EditTool.Picker, 2, 2);
        Assert.Equal((Dirt, Color("coal_ore"), Dirt, "minecraft:coal_ore"), (Pixel(vm, -90, 90), Pixel(vm, 21, 21), Pixel(vm, 22, 22), e.CurrentRightBlock));
        // Undo reverts paste and fill; copy and picker record no step.
        e.UndoCommand.Execute(null);
        e.UndoCommand.Execute(null);
        Assert.Equal((Stone, Stone), (Pixel(vm, 21, 21), Pixel(vm, -90, 90)));
        e.SelectLeftSlotCommand.Execute(null);
        e.MaterialSearchText = "DIAMOND";
        // The search is case-insensitive and matches one material; picking it again moves it to
        // the front without duplicating it, leaving two recents.
        e.PickCommand.Execute(Assert.Single(e.FilteredMaterials).Label);
        e.PickCommand.Execute("minecraft:sand");
        e.PickCommand.Execute("minecraft:deepslate_diamond_ore");
        Assert.Equal(("minecraft:deepslate_diamond_ore", 2), (e.CurrentPaintBlock, e.RecentMaterials.Length));
    });
}
