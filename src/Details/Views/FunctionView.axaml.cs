/*
 * The tab of a function: the name header with the return type, the editor and the online variables panel (ProgramView's layout).
 */
using Avalonia.Controls;

namespace StEditor.Infrastructure.Details.Views;

public partial class FunctionView : UserControl
{
    public FunctionView()
    {
        InitializeComponent();
    }
}
