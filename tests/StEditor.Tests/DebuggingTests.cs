/*
 * Headless Avalonia tests of a source tab's breakpoint margin and debugger location marker. Each
 * test builds its own TestHost, opens the "Main" component, and drives breakpoints by margin
 * clicks, editor commands, document edits or a SetBreakpoints message, then reads the margin's
 * view model through Shown. Host commands go straight to the program plug-in's consumer through
 * Command, and Header routes each answer into _results, so answers can be checked in arrival
 * order. Much of this work finishes asynchronously, so TestHost.Until polls for the expected state
 * before an assertion reads it.
 */
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using EditorModule.Messages;
using EditorModule.Messages.CommandResults;
using EditorModule.Messages.CommandResults.OnlineMode;
using EditorModule.Messages.Commands.OnlineMode;
using EditorModule.Messages.OnlineMode.Values;
using EditorModule.MessageSystem;
using FunctionalProgramming;
using StEditor.Application;
using StEditor.Application.BoundaryObjects;
using StEditor.Application.Messages.StEditorPresenter;
using StEditor.Infrastructure.Adapters.Presenters;
using UniformResourceName;

namespace StEditor.Tests;

public class DebuggingTests
{
    /// <summary>
    /// Filled only by return channels made in Header; xUnit builds a new instance per test, so each
    /// test starts with an empty queue.
    /// </summary>
    private readonly ConcurrentQueue<object> _results = new();

    /// <summary>Sends a host command to the program plug-in; its answers go to _results.</summary>
    private Task Command(TestHost host, ReturnAddressCommand command) =>
        host.Plugin.MessageConsumers.Single(c => c.PluginUrn == Urn.FromNss(Constants.ProgramPluginName)).Consume(command);

    /// <summary>
    /// The channel enqueues the result and completes at once, so the plug-in never waits on the
    /// test to take it.
    /// </summary>
    private CommandHeader Header() => new(new ReturnChannel(result => { _results.Enqueue(result); return ValueTask.CompletedTask; }));

    private static void ClickMargin(Window window, StEditorPresenter tab, int line)
    {
        var margin = tab.TextEditor.BreakpointMargin;
        // MouseDown takes window coordinates, so the margin-local point is translated first; the
        // null-forgiving operators rely on the margin already being shown in that window.
        var point = margin.TranslatePoint(new Point(margin.Bounds.Width / 2, (line - 0.5) * margin.TextView!.DefaultLineHeight), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
    }

    /// <summary>
    /// Columns here are 1-based, as the expected tuples show: a line indented by four spaces gives
    /// column 5.
    /// </summary>
    private static IEnumerable<(int, int, BreakpointDisplayState)> Shown(StEditorPresenter tab) =>
        tab.TextEditor.BreakpointMarginViewModel.Breakpoints.Select(b => (b.Anchor.Line, b.Anchor.Column, b.State));

    [AvaloniaFact]
    public async Task A_click_in_the_margin_toggles_a_breakpoint_at_the_first_code_column_but_not_on_a_blank_line()
    {
        var host = new TestHost();
        var tab = await host.Open("Main");
        var window = TestHost.Show(tab);
        await TestHost.Until(() => tab.TextEditor.BreakpointMargin.IsLoaded);
        tab.TextEditor.ViewModel.Editor.Insert(0, "\n"); // line 1 blank; line 4 is "    counter := counter + 1;"

        ClickMargin(window, tab, 1);
        // The margin places the breakpoint on the line's first non-blank character rather than at
        // column 1.
        ClickMargin(window, tab, 4);

        await TestHost.Until(() => Shown(tab).Any(b => b.Item3 == BreakpointDisplayState.Enabled)); // the service's SetBreakpoints
        Assert.Equal([(4, 5, BreakpointDisplayState.Enabled)], Shown(tab));

        ClickMargin(window, tab, 4);
        // No wait is needed here: removal shows in the margin view model as soon as the click is
        // handled.
        Assert.Empty(Shown(tab));
    }

    [AvaloniaFact]
    public async Task A_breakpoint_state_change_or_removal_redraws_the_margin()
    {
        var host = new TestHost();
        var tab = await host.Open("Main");
        TestHost.Show(tab);
        await TestHost.Until(() => tab.TextEditor.BreakpointMargin.IsLoaded);
        await tab.TextEditor.AddNewBreakpointCommand.ExecuteAsync(2);
        await TestHost.Until(() => Shown(tab).Any(b => b.Item3 == BreakpointDisplayState.Enabled));
        var textView = tab.TextEditor.BreakpointMargin.TextView!;
        // Waiting for a valid measure first makes the following false assertion depend on the
        // state change alone.
        await TestHost.Until(() => textView.IsMeasureValid);

        tab.TextEditor.BreakpointMarginViewModel.Breakpoints.Single().State = BreakpointDisplayState.Blocked;

        // Setting State invalidates the text view's measure synchronously, before any dispatcher
        // job runs.
        Assert.False(textView.IsMeasureValid);
        await TestHost.Until(() => textView.IsMeasureValid);
        await tab.TextEditor.RemoveBreakpointCommand.ExecuteAsync(2);
        Assert.False(textView.IsMeasureValid);
    }

    [AvaloniaFact]
    public async Task Deleting_a_line_drops_its_breakpoint_and_reports_the_new_set()
    {
        var host = new TestHost();
        var tab = await host.Open("Main");
        TestHost.Show(tab);
        await TestHost.Until(() => tab.TextEditor.BreakpointMargin.IsLoaded);
        var editor = tab.TextEditor;
        foreach (var line in new[] { 3, 6 })
        {
            await editor.AddNewBreakpointCommand.ExecuteAsync(line);
        }

        // Both lines must show Enabled before editing, or the removal below could race the
        // service's answer.
        await TestHost.Until(() => Shown(tab).Count(b => b.Item3 == BreakpointDisplayState.Enabled) == 2);
        var document = editor.ViewModel.Editor;

        var line6 = document.GetLineByNumber(6);
        // Removing only the line's text keeps the line but leaves it blank, so its breakpoint is
        // dropped at once.
        document.Remove(line6.Offset, line6.Length); // now blank: no longer a candidate

        Assert.Equal([3], Shown(tab).Select(b => b.Item1));
        // The plug-in's reported set must agree with the margin after the edit, not with the two
        // lines first set.
        await Command(host, new RequestBreakpointsCommand { Header = Header() });
        await TestHost.Until(() => !_results.IsEmpty);
        Assert.Equal([3], Assert.IsType<BreakpointsResult>(Assert.Single(_results)).Breakpoints.Select(b => b.Line));
    }

    [AvaloniaFact]
    public async Task SetBreakpoints_replaces_the_margins_set_and_skips_blank_lines()
    {
        var host = new TestHost();
        var tab = await host.Open("Main");
        // This earlier breakpoint is absent from the final set, showing SetBreakpoints replaces
        // rather than merges.
        await tab.TextEditor.AddNewBreakpointCommand.ExecuteAsync(2);
        tab.TextEditor.ViewModel.Editor.Insert(0, "\n");
        var uid = host.UId("Main");

        await tab.Send(new SetBreakpoints(FList.CreateRange(
            new BreakpointData(1, 0, BreakpointDisplayState.Enabled, uid, "Main.st"),
            new BreakpointData(4, 4, BreakpointDisplayState.Disabled, uid, "Main.st"),
            new BreakpointData(6, 99, BreakpointDisplayState.Enabled, uid, "Main.st"), // past "IF counter >= limit THEN"
            new BreakpointData(9, 0, BreakpointDisplayState.Blocked, uid, "Main.st"))));

        // Waits for the Blocked entry, the last of the set, before comparing the whole list.
        await TestHost.Until(() => Shown(tab).Any(b => b.Item3 == BreakpointDisplayState.Blocked));
        Assert.Equal([(4, 5, BreakpointDisplayState.Disabled), (6, 25, BreakpointDisplayState.Enabled), (9, 1, BreakpointDisplayState.Blocked)], Shown(tab));
    }

    [AvaloniaFact]
    public async Task The_debugger_location_sets_the_current_line_and_removing_the_marker_clears_it()
    {
        var host = new TestHost();
        var tab = await host.Open("Main");
        var uid = host.UId("Main");
        // 0 stands for "no current line", since the marker's line is an optional value.
        int CurrentLine() => tab.TextEditor.DebuggerLocationViewModel.CurrentLine.GetOrElse(() => 0);

        // Only the range's start line matters to the assertion: it becomes the current line, 3.
        await Command(host, new UpdateDebuggerLocationCommand { Header = Header(), ComponentUId = uid, Range = new SourceRange(3, 4, 3, 5) });
        await TestHost.Until(() => CurrentLine() == 3);
        await Command(host, new RemoveDebuggerMarkerCommand { Header = Header(), ComponentUId = uid });
        await TestHost.Until(() => CurrentLine() == 0);
        // With the marker removed there is no location to show, so this third command answers
        // FailedResult.
        await Command(host, new ShowDebuggerLocationCommand { Header = Header() });

        await TestHost.Until(() => _results.Count == 3);
        Assert.Equal([typeof(SuccessfulResult), typeof(SuccessfulResult), typeof(FailedResult)], _results.Select(r => r.GetType()));
    }
}
