using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using MapExplorer.Rendering;

namespace MapExplorer.App.Converters;

public static class BlockColorConverter
{
    public static readonly IValueConverter Instance = new FuncValueConverter<string?, IBrush>(b => Brush(BlockColors.Get(b ?? "")));

    public static IBrush Brush(uint color) => new ImmutableSolidColorBrush(color);
}

public static class SavingLabelConverter
{
    public static readonly IValueConverter Instance = new FuncValueConverter<bool, string>(saving => saving ? "Saving…" : "Save");
}
