/*
 * Makes the text editor's Undo and Redo commands unavailable while the presenter's view model
 * reports online mode. It does this by adding CanExecute handlers to the TextArea's existing Undo
 * and Redo command bindings on load and removing them on unload. Each handler combines the
 * document's undo stack state with that online flag.
 */
using System;
using System.Linq;

using AvaloniaEdit;
using AvaloniaEdit.Editing;

using Avalonia.Controls;
using Avalonia.Xaml.Interactivity;

using StEditor.Infrastructure.Adapters.Presenters;

namespace StEditor.Infrastructure.Adapters.Behaviors;

internal sealed class CapabilityUndoRedoBehavior : Behavior<TextEditor>
{
  /// <summary>
  /// SingleOrDefault throws if several bindings match, and the coalescing throw fires if none does,
  /// so loading needs exactly one Undo and one Redo binding on the TextArea.
  /// </summary>
  protected override void OnLoaded()
  {
    base.OnLoaded();

    if (AssociatedObject is null)
    {
      return;
    }

    (AssociatedObject.TextArea.CommandBindings.SingleOrDefault(b => b.Command == ApplicationCommands.Redo) ?? throw new InvalidOperationException()).CanExecute += OnCanExecuteRedo;
    (AssociatedObject.TextArea.CommandBindings.SingleOrDefault(b => b.Command == ApplicationCommands.Undo) ?? throw new InvalidOperationException()).CanExecute += OnCanExecuteUndo;
  }

  /// <summary>
  /// The bindings are looked up again the same way, so unloading throws under the same conditions.
  /// </summary>
  protected override void OnUnloaded()
  {
    base.OnUnloaded();

    if (AssociatedObject is null)
    {
      return;
    }

    (AssociatedObject.TextArea.CommandBindings.SingleOrDefault(b => b.Command == ApplicationCommands.Redo) ?? throw new InvalidOperationException()).CanExecute -= OnCanExecuteRedo;
    (AssociatedObject.TextArea.CommandBindings.SingleOrDefault(b => b.Command == ApplicationCommands.Undo) ?? throw new InvalidOperationException()).CanExecute -= OnCanExecuteUndo;
  }

  private void OnCanExecuteRedo(object? sender, CanExecuteRoutedEventArgs e)
  {
    // When the DataContext is not a TextEditorPresenter, the handler returns and leaves
    // e.CanExecute as it was.
    if (this.AssociatedObject?.DataContext is not TextEditorPresenter textEditorPresenter)
    {
      return;
    }

    // Example: after one undone edit CanRedo is true, yet Redo reports false for as long as
    // IsOnlineModeEnabled is true.
    e.CanExecute = this.AssociatedObject.Document.UndoStack.CanRedo && !textEditorPresenter.ViewModel.IsOnlineModeEnabled;
  }

  private void OnCanExecuteUndo(object? sender, CanExecuteRoutedEventArgs e)
  {
    if (this.AssociatedObject?.DataContext is not TextEditorPresenter textEditorPresenter)
    {
      return;
    }

    e.CanExecute = this.AssociatedObject.Document.UndoStack.CanUndo && !textEditorPresenter.ViewModel.IsOnlineModeEnabled;
  }
}
