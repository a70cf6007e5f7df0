using System.Windows.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MapExplorer.App.ViewModels;

public sealed record MaterialOption(string Label, IBrush Brush, ICommand PickCommand);

public sealed partial class OreOption(string name, string suffix, IBrush brush) : ObservableObject
{
    [ObservableProperty] bool _isEnabled = true;

    public string Name => name;
    public string Suffix => suffix;
    public IBrush Brush => brush;
}
