using Avalonia.Controls;

namespace MapExplorer.App.Views;

public partial class LayerPanelView : UserControl
{
    public LayerPanelView()
    {
        InitializeComponent();
    }
}
