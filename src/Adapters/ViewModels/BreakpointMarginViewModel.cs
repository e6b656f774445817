/*
 * Holds the breakpoints shown in the margin and the line numbers and offsets where one may be set.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using FunctionalProgramming;

namespace StEditor.Infrastructure.Adapters.ViewModels;

/// <summary>
/// View model for <see cref="CodeEditorView"/> for managing breakpoint margin data and setting breakpoints.
/// </summary>
public sealed class BreakpointMarginViewModel : ObservableObject
{
    /// <summary>
    /// Get-only collections, so the view binds once and follows in-place adds and removes.
    /// </summary>
    public ObservableCollection<BreakpointViewModel> Breakpoints { get; } =
        new();

    public ObservableCollection<int> PossibleBreakpointLineNumbers { get; } =
        new();

    public ObservableCollection<int> PossibleBreakpointOffsets { get; } =
        new();
}
