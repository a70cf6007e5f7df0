using Avalonia.Controls;
using Avalonia.Media;

namespace MapExplorer.App.Views;

public partial class LayerPanelView : UserControl
{
    public LayerPanelView()
    {
        InitializeComponent();
    }
}
