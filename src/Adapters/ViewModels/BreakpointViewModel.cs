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
    /// A plain auto-property, so assigning it raises no PropertyChanged.
    /// </summary>
    public BreakpointDisplayState State { get; set; }

    public BreakpointViewModel(TextAnchor anchor,
                               BreakpointDisplayState state)
    {
        State = state;
        Anchor = anchor;
    }
}
