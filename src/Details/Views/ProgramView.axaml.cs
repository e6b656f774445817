/*
 * Constructor loads the markup laying out the name header, editor and debug locals panel.
 */
using Avalonia.Controls;

namespace StEditor.Infrastructure.Details.Views;

public partial class ProgramView : UserControl
{
    public ProgramView()
    {
        InitializeComponent();
    }
}
