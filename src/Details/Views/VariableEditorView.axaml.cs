/*
 * Avalonia user control whose constructor only loads the layout declared in its paired markup
 * file.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using StEditor.Infrastructure.Adapters.ViewModels;

namespace StEditor.Infrastructure.Details.Views;

public partial class VariableEditorView : UserControl
{
    public VariableEditorView()
    {
        InitializeComponent();
    }
}
