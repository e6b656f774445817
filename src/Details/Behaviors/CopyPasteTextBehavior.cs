/*
 * Takes over copy, cut and paste for a text editor by adding its own command bindings ahead of the
 * text area's built-in ones when attached, and removing them again when detached. Copy and cut use
 * the selection or, when the selection is empty and whole-line copying is enabled, the caret line
 * with a line ending. That text goes on the clipboard as plain text, and in the whole-line case
 * also under a private format. Paste prefers that format and inserts the text above the caret
 * line; otherwise it replaces the selection with plain text, after adjusting line endings and
 * tabs. Cut and paste group their document edits between BeginUpdate and EndUpdate, and exceptions
 * go to the editor's presenter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using FunctionalProgramming;
using StEditor.Infrastructure.Adapters.Presenters;
using System;
using System.Linq;
using System.Threading.Tasks;
using static FunctionalProgramming.Prelude;

namespace StEditor.Infrastructure.Details.Behaviors;

public sealed class CopyPasteTextBehavior : Behavior<TextEditor>
{
    #region Methods

    protected override void OnAttached()
    {
        base.OnAttached();
        if (AssociatedObject is not { } associatedObject)
        {
            return;
        }

        // The bindings are created only once an editor is known, so if attaching returns early
        // these fields stay null.
        _copyCommand = new(AvaloniaEdit.ApplicationCommands.Copy, OnCopyExecuted, OnCanExecuteCopy);
        _cutCommand = new(AvaloniaEdit.ApplicationCommands.Cut, OnCutExecuted, OnCanExecuteCut);
        _pasteCommand = new(AvaloniaEdit.ApplicationCommands.Paste, OnPasteExecuted, OnCanExecutePaste);

        // Inserting at index 0 puts these bindings before the text area's own, so they are found
        // first and, since they mark the events handled, the default handlers do not run.
        associatedObject.TextArea.CommandBindings.Insert(0, _copyCommand);
        associatedObject.TextArea.CommandBindings.Insert(0, _cutCommand);
        associatedObject.TextArea.CommandBindings.Insert(0, _pasteCommand);
    }

    protected override void OnDetaching()
    {
        if (AssociatedObject is not { } editor)
        {
            return;
        }

        // AsOption skips any binding that was never created because attaching returned early, so
        // Remove is never given null.
        _copyCommand.AsOption().Tap(
            command => { editor.TextArea.CommandBindings.Remove(command); });
        _cutCommand.AsOption().Tap(
            command => { editor.TextArea.CommandBindings.Remove(command); });
        _pasteCommand.AsOption().Tap(
            command => { editor.TextArea.CommandBindings.Remove(command); });

        base.OnDetaching();
    }

    /// <summary>
    /// Always marks the query handled so the default logic never decides; copy is allowed whenever
    /// the text area has a document, read-only or not.
    /// </summary>
    private static void OnCanExecuteCopy(object sender, CanExecuteRoutedEventArgs e)
    {
        Some()
            .Tap(_ => e.CanExecute = sender is TextArea { Document: not null })
            .Tap(_ => e.Handled = true);
    }

    /// <summary>
    /// Cut also requires a writable text area, because it removes text.
    /// </summary>
    private static void OnCanExecuteCut(object sender, CanExecuteRoutedEventArgs e)
    {
        Some()
            .Tap(_ => e.CanExecute = sender is TextArea { Document: not null, IsReadOnly: false })
            .Tap(_ => e.Handled = true);
    }

    /// <summary>
    /// Instance method because it finds the clipboard through the top level hosting
    /// AssociatedObject; without a clipboard, paste is disabled.
    /// </summary>
    private void OnCanExecutePaste(object sender, CanExecuteRoutedEventArgs e)
    {
        Some()
            .Tap(_ => e.CanExecute = sender is TextArea { Document: not null, IsReadOnly: false } &&
                                     TopLevel.GetTopLevel(AssociatedObject)?.Clipboard is not null)
            .Tap(_ => e.Handled = true);
    }

    /// <summary>
    /// If GetTextToCopyFrom yields nothing (whole-line copying off and an empty selection), the
    /// clipboard is left untouched; failures while writing go to HandleException.
    /// </summary>
    private void OnCopyExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        if (AssociatedObject is not { } associatedObject)
        {
            return;
        }

        associatedObject.TextArea.AsOption()
            .Tap(async textArea => await Some(e.Handled = true)
                .Bind(_ => GetTextToCopyFrom(textArea))
                .Tap(async textToCopy =>
                    await TryCatch(async () =>
                            await SetToClipboard(textToCopy, IsWholeLineCopied(textArea)))
                        .MatchError(HandleException)));
    }

    private void OnCutExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        if (AssociatedObject is not { } associatedObject)
        {
            return;
        }

        // The whole-line flag is computed once and passed to both SetToClipboard and
        // CutCopiedTextFrom, so what is removed matches what was copied; the clipboard is written
        // before any text is removed. As in paste, the update begins before the clipboard is
        // touched, so the finally block always ends an update that began.
        associatedObject.TextArea.AsOption()
            .Tap(async textArea => await Some(e.Handled = true)
                .Bind(_ => GetTextToCopyFrom(textArea))
                .Tap(async textToCopy =>
                    await TryCatch(async () => await Some(IsWholeLineCopied(textArea))
                            .Tap(_ => { textArea.Document.BeginUpdate(); })
                            .Tap(async isWholeLineCopied => await SetToClipboard(textToCopy, isWholeLineCopied))
                            .Tap(isWholeLineCopied => { CutCopiedTextFrom(textArea, isWholeLineCopied); })
                            .Tap(_ => { textArea.Caret.BringCaretToView(); }))
                        .Finally(() => { textArea.Document.EndUpdate(); })
                        .MatchError(HandleException)));
    }

    private void OnPasteExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        if (AssociatedObject is not { } associatedObject)
        {
            return;
        }

        // Handled is set before the paste runs, and BeginUpdate/EndUpdate bracket the selection
        // removal and insertion as one update.
        associatedObject.TextArea.AsOption()
            .Tap(textArea => { e.Handled = true; })
            .Tap(async textArea =>
                await TryCatch(async () =>
                        await Some()
                            .Tap(_ => { textArea.Document.BeginUpdate(); })
                            .Tap(async _ => await PasteTextFromClipboard(textArea))
                            .Tap(_ => { textArea.Caret.BringCaretToView(); }))
                    .Finally(() => { textArea.Document.EndUpdate(); })
                    .MatchError(HandleException));
    }

    /// <summary>
    /// Throws when no clipboard is reachable; the callers' TryCatch hands that to HandleException.
    /// </summary>
    private async Task SetToClipboard(string text, bool isWholeLineCopied)
    {
        if (TopLevel.GetTopLevel(AssociatedObject)?.Clipboard is not { } clipboard)
        {
            throw new InvalidOperationException();
        }

        // Plain text is always set; for a whole-line copy the same text is also stored under
        // WholeLineFormat so a later paste can tell it was a whole line.
        var dataObj = Some(new DataTransferItem())
            .Tap(item => { item.SetText(text); })
            .If(_ => isWholeLineCopied, item => { item.Set(WholeLineFormat, text); })
            .Bind(item => Some(new DataTransfer())
                .Tap(transfer => { transfer.Add(item); }))
            .Unwrap();

        await clipboard.SetDataAsync(dataObj);
    }

    /// <summary>
    /// In whole-line mode, TotalLength removes the caret line together with its delimiter, and the
    /// caret is clamped so it stays inside the shortened document; otherwise the selection is
    /// deleted.
    /// </summary>
    private static void CutCopiedTextFrom(TextArea textArea, bool isWholeLineCopied)
    {
        Some()
            .Where(_ => isWholeLineCopied)
            .Match(_ => Some(textArea.Document.GetLineByNumber(textArea.Caret.Line))
                    .Tap(line => { textArea.Document.Remove(line.Offset, line.TotalLength); })
                    .Tap(line => { textArea.Caret.Offset = Math.Min(line.Offset, textArea.Document.TextLength); }),
                () =>
                {
                    ReplaceSelectedTextBy(string.Empty, textArea);
                });
    }

    private async Task PasteTextFromClipboard(TextArea textArea)
    {
        if (TopLevel.GetTopLevel(AssociatedObject)?.Clipboard is not { } clipboard)
        {
            throw new InvalidOperationException();
        }

        // A null transfer means nothing is pasted, and the finally block disposes the transfer on
        // every path.
        var transfer = await clipboard.TryGetDataAsync();
        try
        {
            if (transfer is null)
            {
                return;
            }

            // The whole-line format is checked first, so text copied in whole-line mode pastes as
            // a line even though plain text is also present.
            var wholeLine = await transfer.TryGetValueAsync(WholeLineFormat);
            if (wholeLine is not null)
            {
                // If the whole-line text is empty, normalization yields nothing and the paste ends
                // here without trying plain text.
                NormalizeClipboardTextForPaste(wholeLine, textArea)
                    .Tap(normalized => { PasteWholeTextLineInto(textArea, normalized); });

                return;
            }

            var plainText = await transfer.TryGetTextAsync();
            if (plainText is not null)
            {
                NormalizeClipboardTextForPaste(plainText, textArea)
                    .Tap(normalized => { ReplaceSelectedTextBy(normalized, textArea); });
            }
        }
        finally
        {
            transfer?.Dispose();
        }
    }

    /// <summary>
    /// GetText on a DocumentLine excludes its delimiter, so the document's newline is appended. For
    /// example, the line "foo" in a CRLF document gives "foo\r\n", and an empty line gives just the
    /// newline.
    /// </summary>
    private static Option<string> GetTextToCopyFrom(TextArea textArea)
    {
        return Some(textArea.Document.GetLineByNumber(textArea.Caret.Line))
            .Where(_ => textArea.Selection.IsEmpty && textArea.Options.CutCopyWholeLine)
            .Match(
                documentLine =>
                {
                    return Some(textArea.Document.GetText(documentLine))
                        .Map(wholeLineText => EndsWithNewLine(wholeLineText)
                            ? wholeLineText
                            : wholeLineText + TextUtilities.GetNewLineFromDocument(textArea.Document,
                                textArea.Caret.Line));
                },
                () => Some(textArea.Selection.GetText())
                    .Where(selectedText => !string.IsNullOrEmpty(selectedText)));
    }

    /// <summary>
    /// Text without a trailing newline gets the document's newline so it is inserted as whole lines
    /// before the caret line.
    /// </summary>
    private static void PasteWholeTextLineInto(TextArea textArea, string textToPaste)
    {
        Some()
            .Where(_ => !EndsWithNewLine(textToPaste))
            .Tap(_ =>
            {
                textToPaste += TextUtilities.GetNewLineFromDocument(textArea.Document, textArea.Caret.Line);
            })
            .MatchAll(_ => Some()
                .Tap(_ => { ReplaceSelectedTextBy(string.Empty, textArea); })
                .Map(_ => textArea.Document.GetLineByNumber(textArea.Caret.Line).Offset)
                .Tap(insertOffset =>
                {
                    // Insert the paste text at the line start; the caret will then be on the start of the first pasted line
                    textArea.Document.Insert(insertOffset, textToPaste);
                })
                .Tap(insertOffset =>
                {
                    // Put the caret after the pasted text, on the last pasted line
                    textArea.Caret.Location =
                        new TextLocation(textArea.Document.GetLocation(insertOffset + textToPaste.Length).Line,
                            textArea.Caret.Column);
                }));
    }

    /// <summary>
    /// Null or empty input yields nothing. Line endings become the document's newline at the caret
    /// line, and with ConvertTabsToSpaces each tab becomes IndentationSize spaces, whatever its
    /// column; with size 4, "\tx" becomes "    x".
    /// </summary>
    private static Option<string> NormalizeClipboardTextForPaste(string? text, TextArea textArea)
    {
        return text.AsOption()
            .Where(rawText => !string.IsNullOrEmpty(rawText))
            .Map(rawText => TextUtilities.NormalizeNewLines(rawText,
                TextUtilities.GetNewLineFromDocument(textArea.Document, textArea.Caret.Line)))
            .Map(normalized => textArea.Options.ConvertTabsToSpaces
                ? normalized.Replace("\t", string.Empty.PadLeft(textArea.Options.IndentationSize))
                : normalized);
    }

    private static void ReplaceSelectedTextBy(string text, TextArea textArea)
    {
        textArea.Selection.ReplaceSelectionWithText(text);
    }

    /// <summary>
    /// Only the last character is checked, so a lone '\r' counts, which matches CR-only documents.
    /// </summary>
    private static bool EndsWithNewLine(string text)
    {
        return text.EndsWith('\n') || text.EndsWith('\r');
    }

    /// <summary>
    /// Must match the whole-line condition in GetTextToCopyFrom; otherwise cut could copy a
    /// selection but delete a whole line.
    /// </summary>
    private static bool IsWholeLineCopied(TextArea textArea)
    {
        return textArea.Selection.IsEmpty && textArea.Options.CutCopyWholeLine;
    }

    /// <summary>
    /// Reports the error through the editor's DataContext as a TextEditorPresenter; with no
    /// attached editor or no DataContext, nothing is reported.
    /// </summary>
    private Task HandleException(Exception ex)
    {
        return AssociatedObject.AsOption()
            .Tap(async textEditor =>
                await textEditor.DataContext.AsOption()
                    .Map(dataContext => dataContext as TextEditorPresenter)
                    .Tap(async editor => await editor.HandleError(ex)))
            .Ignore();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Only copy and cut in this behavior write this application-specific format; when paste finds
    /// it, the text is inserted as a line.
    /// </summary>
    private static readonly DataFormat<string> WholeLineFormat =
        DataFormat.CreateStringApplicationFormat("IxdeNor.source-code-whole-line");

    /// <summary>
    /// Assigned in OnAttached; null! because they stay null when attaching finds no editor.
    /// </summary>
    private RoutedCommandBinding _copyCommand = null!;

    private RoutedCommandBinding _cutCommand = null!;

    private RoutedCommandBinding _pasteCommand = null!;

    #endregion
}
