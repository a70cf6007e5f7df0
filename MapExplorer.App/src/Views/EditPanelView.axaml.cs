using Avalonia.Controls;

namespace MapExplorer.App.Views;

public partial class EditPanelView : UserControl
{
    public EditPanelView()
    {
        InitializeComponent();
    }
}
