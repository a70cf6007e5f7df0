using Avalonia.Controls;
using Avalonia.Input;
using MapExplorer.App.ViewModels;

namespace MapExplorer.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        MapImage.PointerPressed += (_, e) => Vm.Edit.Press(X(e), Z(e),
            e.GetCurrentPoint(MapImage).Properties.IsRightButtonPressed ? MaterialSlot.Right : MaterialSlot.Left);
        MapImage.PointerMoved += (_, e) =>
        {
            Vm.Hover(X(e), Z(e));
            Vm.Edit.Move(X(e), Z(e));
        };
        MapImage.PointerReleased += (_, e) => Vm.Edit.Release(X(e), Z(e));
    }

    MainWindowViewModel Vm => (MainWindowViewModel)DataContext!;
    int X(PointerEventArgs e) => Vm.Left + (int)e.GetPosition(MapImage).X;
    int Z(PointerEventArgs e) => Vm.Top + (int)e.GetPosition(MapImage).Y;
}
