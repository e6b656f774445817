/*
 * Headless tests of editing in a source tab: edits reach the language server and come back as
 * diagnostics and coloring, completion opens on typing, the hover popup gathers diagnostics, and
 * copy and paste work on whole lines. Show places the tab in a themed window, runs queued
 * dispatcher jobs so AvaloniaEdit's TextEditor exists in the visual tree, and focuses its text
 * area so typed text and key presses land there. Pump keeps the UI dispatcher running for a fixed
 * time; it is used where a test must show that something did not happen, or must give clipboard
 * work time to finish.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using EditorModule.Messages.Events;
using FunctionalProgramming;
using StEditor.Application.BoundaryObjects;
using StEditor.Application.Messages;
using StEditor.Infrastructure.Adapters.Presenters;
using StEditor.Infrastructure.Adapters.ViewModels;

namespace StEditor.Tests;

public class EditingTests
{
    /// <summary>Shows the tab (themed, so AvaloniaEdit's parts exist and take focus and keys).</summary>
    private static TextEditor Show(StEditorPresenter tab)
    {
        var window = TestHost.Show(tab);
        // Without this pass the template has not been applied yet and the TextEditor search below
        // finds nothing.
        Dispatcher.UIThread.RunJobs();
        var editor = window.GetVisualDescendants().OfType<TextEditor>().First();
        editor.TextArea.Focus();
        return editor;
    }

    private static async Task Pump(int ms)
    {
        // Runs pending UI jobs roughly every 10 ms until the time is up; Pump(1000) makes about
        // 100 passes.
        for (var end = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < end; await Task.Delay(10))
        {
            Dispatcher.UIThread.RunJobs();
        }
    }

    [AvaloniaFact]
    public async Task An_edit_batch_reaches_the_server_as_the_formatted_source_and_brings_back_tokens_and_diagnostics()
    {
        var host = new TestHost();
        var tab = await host.Open("Main");
        // The project-created event gives the plug-in the folder it works in before any edit is
        // made.
        await host.Deliver(new ProjectCreatedEvent { FileName = host.Folder });
        var editor = Show(tab);
        var document = editor.Document;

        // Appends an IF with no END_IF as a new last line, so the expected diagnostic has a known
        // line.
        document.Insert(document.TextLength, "\nIF x > 1 THEN");

        // The server counts the header line, so its line n is the editor's line n only if the formatted source went out.
        var line = (uint)document.LineCount;
        await TestHost.Until(() => tab.TextEditor.ViewModel.DiagnosticRanges.Any(d => d.StartLine == line));
        var diagnostic = tab.TextEditor.ViewModel.DiagnosticRanges.Single(d => d.StartLine == line);
        // Characters 0 to 2 cover just the keyword "IF".
        Assert.Equal((0u, 2u, "IF has no END_IF."), (diagnostic.StartCharacter, diagnostic.EndCharacter, diagnostic.Message));
        // The trailing star marks the tab as changed since the last save.
        Assert.Equal("Main*", tab.Title);
        // A Blue brush on the line's first element shows that tokens came back from the server and
        // were applied to the view.
        await TestHost.Until(() => Equals(editor.TextArea.TextView.GetOrConstructVisualLine(document.GetLineByNumber((int)line))
                                                .Elements[0].TextRunProperties.ForegroundBrush?.ToString(), "Blue"));
        Assert.Empty(host.Errors);
    }

    [AvaloniaFact]
    public async Task Completion_is_asked_for_a_trigger_character_but_not_for_an_insertion_under_way()
    {
        var host = new TestHost();
        var tab = await host.Open("Main");
        var editor = Show(tab);
        var document = editor.Document;

        // This message reaches the presenter before any typing, so the "\n:" insertion below opens
        // no completion window.
        await tab.Send(StEditorPresenter.CompletionInProgress.Instance);
        editor.TextArea.Caret.Offset = document.TextLength;
        editor.TextArea.PerformTextInput("\n:");
        await TestHost.Until(() => tab.Title == "Main*");
        // Pumping for a second gives any completion request time to open a window before the empty
        // check.
        await Pump(1000);
        Assert.Empty(editor.TextArea.StackedInputHandlers);

        editor.TextArea.PerformTextInput(":");
        // A plain ":" typed afterwards does open one, seen as a stacked input handler.
        await TestHost.Until(() => !editor.TextArea.StackedInputHandlers.IsEmpty);
        Assert.Empty(host.Errors);
    }

    [AvaloniaFact]
    public async Task The_popup_lists_the_diagnostics_covering_the_hover_position_by_severity()
    {
        var host = new TestHost();
        var tab = await host.Open("Main");

        await tab.Send(new UpdateDiagnostics(FList.CreateRange(
            new DiagnosticData(3, 0, 3, 9, Severity.Warning, "warning"),
            new DiagnosticData(2, 5, 4, 3, Severity.Error, "error"),
            new DiagnosticData(4, 4, 4, 6, Severity.Hint, "hint"))));
        await TestHost.Until(() => tab.TextEditor.ViewModel.DiagnosticRanges.Count() == 3);

        string[] At(uint line, uint character)
            => tab.TextEditor.UpdateDiagnosticMessages(line, character) ? tab.TextEditor.ViewModel.PopupMessages.Select(m => m.Text).ToArray() : [];

        // Both ends are inclusive: (3, 0) lies inside the warning and the error, and (2, 5) and
        // (4, 3) hit the error's first and last positions, while (2, 4) and (5, 0) fall outside
        // all three; errors list before warnings.
        Assert.Equal(["error", "warning"], At(3, 0));
        Assert.Equal(["error"], At(2, 5));
        Assert.Equal(["error"], At(4, 3));
        Assert.Equal(["hint"], At(4, 4));
        Assert.Empty(At(2, 4));
        Assert.Empty(At(5, 0));
    }

    [AvaloniaFact]
    public async Task Copy_without_a_selection_takes_the_whole_line_and_paste_puts_it_above_the_caret_line()
    {
        var host = new TestHost();
        var tab = await host.Open("Main");
        var editor = Show(tab);
        var document = editor.Document;
        var copied = document.GetText(document.GetLineByNumber(3));
        var window = (Window)TopLevel.GetTopLevel(editor)!;

        editor.TextArea.Caret.Line = 3;
        // With nothing selected, Ctrl+C copies the caret's whole line including a line break.
        window.KeyPressQwerty(PhysicalKey.C, RawInputModifiers.Control);
        // Gives the headless clipboard time to receive the text before it is read back.
        await Pump(200);
        Assert.Equal(copied + "\n", await window.Clipboard!.TryGetTextAsync());
        var before = document.GetText(document.GetLineByNumber(8));
        editor.TextArea.Caret.Line = 8;
        window.KeyPressQwerty(PhysicalKey.V, RawInputModifiers.Control);
        await TestHost.Until(() => document.GetText(document.GetLineByNumber(8)) == copied);

        Assert.Equal(before, document.GetText(document.GetLineByNumber(9)));
        Assert.Equal(9, editor.TextArea.Caret.Line);

        // A selection from line 2 to the caret line goes first, and the line comes in where it began.
        var lineCount = document.LineCount;
        var start = document.GetLineByNumber(2).Offset + 2;
        editor.Select(start, document.GetLineByNumber(5).Offset + 1 - start);
        window.KeyPressQwerty(PhysicalKey.V, RawInputModifiers.Control);
        await TestHost.Until(() => document.LineCount == lineCount - 2);
        Assert.Equal(copied, document.GetText(document.GetLineByNumber(2)));
    }
}
