using StEditor.Infrastructure.Details.SyntaxEditor;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using StEditor.Infrastructure.Adapters.ViewModels;
using StEditor.Infrastructure.Details.ViewModels;

namespace StEditor.Infrastructure.Details.Views;

public partial class VariableEditorView : UserControl
{
    public VariableEditorView()
    {
        InitializeComponent();
    }
}
