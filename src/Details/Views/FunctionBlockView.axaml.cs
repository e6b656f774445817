/*
 * The tab of a function block, the editor and the online variables panel (ProgramView's layout).
 */
using Avalonia.Controls;

namespace StEditor.Infrastructure.Details.Views;

public partial class FunctionBlockView : UserControl
{
    public FunctionBlockView()
    {
        InitializeComponent();
    }
}
