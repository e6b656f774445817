/*
 * Wraps the text document being edited together with the online mode flag, the diagnostic ranges
 * and the pop-up message list.
 */
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FunctionalProgramming;
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace StEditor.Infrastructure.Adapters.ViewModels;

internal sealed class TextEditorViewModel : ModifiableViewModel
{
    public TextEditorViewModel(TextDocument editor, bool isOnlineModeEnabled)
    {
        Editor = editor;
        IsOnlineModeEnabled = isOnlineModeEnabled;
    }

    public TextDocument Editor { get; }

    private bool _isOnlineModeEnabled;
    public bool IsOnlineModeEnabled
    {
        get => _isOnlineModeEnabled;
        set => SetProperty(ref _isOnlineModeEnabled, value);
    }

    /// <summary>
    /// Starts as an empty list built from an empty span; its plain setter raises no change notice
    /// when the whole list is replaced.
    /// </summary>
    public FList<DiagnosticViewModel> DiagnosticRanges { get; set; } = FList.CreateRange<DiagnosticViewModel>(ReadOnlySpan<DiagnosticViewModel>.Empty);
    public ObservableCollection<PopupMessageViewModel> PopupMessages { get; set; } = [];

    /// <summary>
    /// The document's full current text is the only equality attribute, so two editors holding the
    /// same text yield the same attributes.
    /// </summary>
    public override IEnumerable<object> GetEqualityAttributes()
    {
        yield return Editor.Text;
    }
}
