using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MapExplorer.App.Converters;
using MapExplorer.Core.Chunk;
using MapExplorer.Core.World;
using MapExplorer.Rendering;

namespace MapExplorer.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMap))] AppPhase _phase;
    [ObservableProperty] string _savesFolder = Path.Combine(Environment.GetFolderPath(OperatingSystem.IsWindows()
        ? Environment.SpecialFolder.ApplicationData : Environment.SpecialFolder.UserProfile), ".minecraft", "saves");
    [ObservableProperty] string[] _worlds = [];
    [ObservableProperty] Dimension _dimension;
    [ObservableProperty] WriteableBitmap? _map;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSurfaceMode), nameof(IsHeightmapMode), nameof(IsYSliceMode),
        nameof(IsBiomeMode), nameof(IsSliceControlsVisible))]
    LayerMode _mode;
    [ObservableProperty] int _minY, _maxY;
    [ObservableProperty] bool _showOres;
    [ObservableProperty] string? _status, _cursorInfo;
    string _world = "";
    ChunkData[] _shown = [];
    int[] _pixels = [];
    int _width, _sliceY;

    public MainWindowViewModel()
    {
        Edit = new EditViewModel(this);
        foreach (var o in OreOptions) o.PropertyChanged += (_, _) => Redraw();
        OnSavesFolderChanged(SavesFolder);
    }

    public EditViewModel Edit { get; }
    public OreOption[] OreOptions { get; } = [.. BlockColors.Ores.Select(o => new OreOption(o.Name, o.Suffix, BlockColorConverter.Brush(o.Color)))];
    public Dimension[] Dimensions { get; } = Enum.GetValues<Dimension>();
    public ConcurrentDictionary<(int ChunkX, int ChunkZ), ChunkData> Chunks { get; private set; } = new();
    public string[] Materials { get; private set; } = [];
    public int Left { get; private set; }
    public int Top { get; private set; }
    public Task? Loading { get; private set; }
    public bool IsMap => Phase == AppPhase.Map;
    public bool IsSurfaceMode => Mode == LayerMode.Surface;
    public bool IsHeightmapMode => Mode == LayerMode.Heightmap;
    public bool IsYSliceMode => Mode == LayerMode.YSlice;
    public bool IsBiomeMode => Mode == LayerMode.Biome;
    public bool IsSliceControlsVisible => IsYSliceMode;
    public string RegionFolder => Path.Combine(_world, new[] { "", "DIM-1", "DIM1" }[(int)Dimension], "region");

    public int SliceY { get => _sliceY; set { if (SetProperty(ref _sliceY, Math.Clamp(value, MinY, MaxY))) Redraw(); } }

    partial void OnSavesFolderChanged(string value) => Worlds = Directory.Exists(value)
        ? [.. Directory.GetDirectories(value).Where(d => File.Exists(d + "/level.dat")).Select(d => Path.GetFileName(d)).Order()] : [];

    partial void OnDimensionChanged(Dimension value) => Loading = Load();
    partial void OnModeChanged(LayerMode value) => Redraw();
    partial void OnShowOresChanged(bool value) => Redraw();

    [RelayCommand]
    Task OpenWorld(string name)
    {
        _world = Path.Combine(SavesFolder, name);
        Phase = AppPhase.Map;
        return Loading = Load();
    }

    [RelayCommand] void SetMode(LayerMode mode) => Mode = mode;
    [RelayCommand] void IncreaseY() => SliceY++;
    [RelayCommand] void DecreaseY() => SliceY--;

    async Task Load()
    {
        Show(new());
        var r = await RegionLoader.LoadAsync(RegionFolder, new Progress<LoadProgress>(p =>
        {
            Status = $"Loading {p.LoadedRegions}/{p.TotalRegions} regions, {p.LoadedChunks} chunks";
            Show(p.Chunks);
        }));
        await Task.Yield(); // runs after the last progress report
        Status = r.RegionCount == 0 ? $"No region files in {RegionFolder}"
            : $"{r.Chunks.Count} chunks from {r.RegionCount} regions in {r.ElapsedMs} ms";
    }

    void Show(ConcurrentDictionary<(int ChunkX, int ChunkZ), ChunkData> chunks)
    {
        _shown = [.. (Chunks = chunks).Values];
        Materials = [.. BlockColors.Names.Concat(_shown.SelectMany(c => c.BlockNames)).Distinct().Order()];
        Edit.Filter();
        _pixels = [];
        if (_shown.Length > 0)
        {
            (Left, Top, MinY, MaxY) = (_shown.Min(c => c.ChunkX) * 16, _shown.Min(c => c.ChunkZ) * 16, _shown.Min(c => c.MinY), _shown.Max(c => c.MaxY));
            _width = _shown.Max(c => c.ChunkX) * 16 + 16 - Left;
            _pixels = new int[_width * (_shown.Max(c => c.ChunkZ) * 16 + 16 - Top)];
        }
        SliceY = _sliceY;
        Redraw();
    }

    public void Redraw(IEnumerable<ChunkData>? chunks = null)
    {
        Map = null;
        if (_pixels.Length == 0) return;
        var ores = ShowOres ? OreOptions.Where(o => o.IsEnabled).Select(o => o.Suffix).ToArray() : [];
        Parallel.ForEach(chunks ?? _shown, c => MapRenderer.RenderChunk(c, Mode, SliceY, ores, _pixels, _width, Left, Top));
        var map = new WriteableBitmap(new PixelSize(_width, _pixels.Length / _width), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
        using (var frame = map.Lock()) Marshal.Copy(_pixels, 0, frame.Address, _pixels.Length);
        Map = map;
    }

    public ChunkData? ChunkAt(int x, int z) => Chunks.GetValueOrDefault((x >> 4, z >> 4));

    public int TargetY(int x, int z) => Mode != LayerMode.YSlice && ChunkAt(x, z) is { } c ? c.GetTopY(x & 15, z & 15) : SliceY;

    public void Hover(int x, int z) => CursorInfo = ChunkAt(x, z) is { } c && TargetY(x, z) is var y
        ? $"X {x}  Y {y}  Z {z}\n{c.GetBlock(x & 15, y, z & 15)}\n{c.GetBiome(x & 15, y, z & 15)}" : null;
}
