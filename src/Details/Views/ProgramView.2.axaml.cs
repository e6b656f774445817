using Avalonia.Controls;

namespace StEditor.Infrastructure.Details.Views;

public partial class ProgramView : UserControl
{
    public ProgramView()
    {
        InitializeComponent();
    }
}
