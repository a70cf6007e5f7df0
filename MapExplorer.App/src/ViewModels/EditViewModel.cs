using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MapExplorer.App.Converters;
using MapExplorer.Core.Chunk;
using MapExplorer.Core.World;
using MapExplorer.Rendering;

namespace MapExplorer.App.ViewModels;

public sealed partial class EditViewModel(MainWindowViewModel main) : ObservableObject
{
    record Change(ChunkData Chunk, int X, int Y, int Z, string Old, string New);

    readonly Stack<List<Change>> _undo = new(), _redo = new();
    List<Change>? _step;
    (int X, int Z, string? Block)[] _clip = [];
    (int X, int Z) _start;
    string _block = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPaintMode), nameof(IsFillMode), nameof(IsCopyMode), nameof(IsPasteMode), nameof(IsPickerMode))]
    EditTool _tool;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLeftSelecting), nameof(IsRightSelecting))]
    MaterialSlot _selectingSlot;
    [ObservableProperty] string _currentPaintBlock = "minecraft:stone", _currentRightBlock = "minecraft:dirt", _materialSearchText = "";
    [ObservableProperty] MaterialOption[] _filteredMaterials = [];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasRecentMaterials))] MaterialOption[] _recentMaterials = [];
    [ObservableProperty] bool _hasClipboard;
    [ObservableProperty] int _saveTotal, _saveChunk;
    [ObservableProperty] string? _saveProgressText, _saveStatus;

    public bool IsPaintMode => Tool == EditTool.Paint;
    public bool IsFillMode => Tool == EditTool.Fill;
    public bool IsCopyMode => Tool == EditTool.Copy;
    public bool IsPasteMode => Tool == EditTool.Paste;
    public bool IsPickerMode => Tool == EditTool.Picker;
    public bool IsLeftSelecting => SelectingSlot == MaterialSlot.Left;
    public bool IsRightSelecting => SelectingSlot == MaterialSlot.Right;
    public bool HasRecentMaterials => RecentMaterials.Length > 0;
    bool CanUndo => _undo.Count > 0;
    bool CanRedo => _redo.Count > 0;

    [RelayCommand] void SelectMode(EditTool tool) => Tool = tool;
    [RelayCommand] void SelectLeftSlot() => SelectingSlot = MaterialSlot.Left;
    [RelayCommand] void SelectRightSlot() => SelectingSlot = MaterialSlot.Right;

    [RelayCommand]
    void Pick(string name)
    {
        Assign(SelectingSlot, name);
        RecentMaterials = [Option(name), .. RecentMaterials.Where(m => m.Label != name).Take(7)];
    }

    partial void OnMaterialSearchTextChanged(string value) => Filter();

    public void Filter() => FilteredMaterials = [.. main.Materials.Where(m => m.Contains(MaterialSearchText, StringComparison.OrdinalIgnoreCase)).Select(Option)];

    MaterialOption Option(string name) => new(name, BlockColorConverter.Brush(BlockColors.Get(name)), PickCommand);

    void Assign(MaterialSlot slot, string name)
    {
        if (slot == MaterialSlot.Left) CurrentPaintBlock = name;
        else CurrentRightBlock = name;
    }

    string? Block(int x, int z) => main.ChunkAt(x, z)?.GetBlock(x & 15, main.TargetY(x, z), z & 15);

    public void Press(int x, int z, MaterialSlot slot)
    {
        (_start, _step) = ((x, z), []);
        _block = slot == MaterialSlot.Left ? CurrentPaintBlock : CurrentRightBlock;
        int y = main.TargetY(x, z);
        var target = Block(x, z);
        if (Tool == EditTool.Paint) Move(x, z);
        if (Tool == EditTool.Picker && target != null) Assign(slot, target);
        if (Tool == EditTool.Paste)
            foreach (var (i, j, block) in _clip) Set(x + i, z + j, block);
        for (var todo = new Stack<(int X, int Z)>([(x, z)]); Tool == EditTool.Fill && target != _block && todo.TryPop(out var p);)
            if (target != null && main.ChunkAt(p.X, p.Z)?.GetBlock(p.X & 15, y, p.Z & 15) == target)
            {
                Set(p.X, p.Z, _block, y);
                for (int d = 0; d < 4; d++) todo.Push((p.X + (d - 1) % 2, p.Z + (d - 2) % 2));
            }
    }

    public void Move(int x, int z)
    {
        if (Tool != EditTool.Paint || _step == null) return;
        int before = _step.Count;
        for (int n = Math.Max(Math.Abs(x - _start.X), Math.Abs(z - _start.Z)), d = Math.Max(n, 1), i = n > 0 ? 1 : 0; i <= n; i++)
            Set(_start.X + (x - _start.X) * i / d, _start.Z + (z - _start.Z) * i / d, _block);
        main.Redraw(_step.Skip(before).Select(c => c.Chunk).Distinct().ToArray());
        _start = (x, z);
    }

    public void Release(int x, int z)
    {
        if (Tool == EditTool.Copy)
        {
            int left = Math.Min(x, _start.X), top = Math.Min(z, _start.Z);
            _clip = [.. from i in Enumerable.Range(left, Math.Abs(x - _start.X) + 1)
                from j in Enumerable.Range(top, Math.Abs(z - _start.Z) + 1) select (i - left, j - top, Block(i, j))];
            HasClipboard = true;
        }
        if (_step is { Count: > 0 })
        {
            _redo.Clear();
            _redo.Push(_step);
            Redo();
        }
        _step = null;
    }

    void Set(int x, int z, string? block, int? y = null)
    {
        int at = y ?? main.TargetY(x, z);
        if (block == null || main.ChunkAt(x, z) is not { } c || c.GetBlock(x & 15, at, z & 15) is var old && old == block) return;
        c.SetBlock(x & 15, at, z & 15, block);
        _step!.Add(new(c, x & 15, at, z & 15, old, block));
    }

    [RelayCommand(CanExecute = nameof(CanUndo))] void Undo() => Apply(_undo, _redo, c => c.Old);
    [RelayCommand(CanExecute = nameof(CanRedo))] void Redo() => Apply(_redo, _undo, c => c.New);

    void Apply(Stack<List<Change>> from, Stack<List<Change>> to, Func<Change, string> block)
    {
        var step = from.Pop();
        to.Push(step);
        foreach (var c in step) c.Chunk.SetBlock(c.X, c.Y, c.Z, block(c));
        main.Redraw(step.Select(c => c.Chunk).Distinct());
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    async Task Save()
    {
        var regions = main.Chunks.Values.Where(c => c.IsDirty).GroupBy(c => $"{main.RegionFolder}/r.{c.ChunkX >> 5}.{c.ChunkZ >> 5}.mca").ToArray();
        (SaveTotal, SaveChunk, SaveStatus) = (regions.Sum(g => g.Count()), 0, null);
        foreach (var g in regions)
        {
            await Task.Run(() => RegionFile.Write(g.Key, g));
            foreach (var c in g) c.IsDirty = false;
            SaveChunk += g.Count();
            SaveProgressText = $"{SaveChunk}/{SaveTotal} chunks";
        }
        SaveStatus = SaveTotal == 0 ? "No changes to save" : $"Saved {SaveTotal} chunks in {regions.Length} region file{(regions.Length > 1 ? "s" : "")}";
    }
}
