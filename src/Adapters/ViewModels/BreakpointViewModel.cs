/*
 * One breakpoint in the margin: its position as a text anchor and how it is drawn.
 */
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using StEditor.Application.BoundaryObjects;

namespace StEditor.Infrastructure.Adapters.ViewModels;

/// <summary>
/// View model for <see cref="CodeEditorView"/> for a single breakpoint in the breakpoints margin.
/// </summary>
public sealed class BreakpointViewModel : ObservableObject
{
    public TextAnchor Anchor { get; }
    /// <summary>
    /// Raises PropertyChanged on a change, so the margin redraws the breakpoint's line.
    /// </summary>
    public BreakpointDisplayState State { get; set => SetProperty(ref field, value); }

    public BreakpointViewModel(TextAnchor anchor,
                               BreakpointDisplayState state)
    {
        State = state;
        Anchor = anchor;
    }
}
