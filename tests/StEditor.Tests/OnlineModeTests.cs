/*
 * Headless tests of online mode: entering and leaving it, live variable tables per tab, values
 * read from the test device, and the force window that prepares and writes values. Command
 * delivers a command whose return channel completes a TaskCompletionSource and asserts that the
 * answer is SuccessfulResult; GoOnline uses it to enable online mode with session 7 and no
 * possible breakpoints. Row finds a table row by name among top-level rows and their direct
 * children. ToDevice takes the host's part, handing the plug-in's VariableValueChangedEvent to
 * host.Device, which is needed before any prepare or write can affect a value.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using EditorModule.Messages;
using EditorModule.Messages.Commands.OnlineMode;
using EditorModule.Messages.Events.OnlineMode;
using EditorModule.MessageSystem;
using StEditor.Application;
using StEditor.Infrastructure.Adapters.Presenters;
using StEditor.Infrastructure.Adapters.ViewModels;

namespace StEditor.Tests;

public class OnlineModeTests
{
    private static async Task Command(TestHost host, Func<CommandHeader, ReturnAddressCommand> create)
    {
        // RunContinuationsAsynchronously keeps the test's continuation from running inline inside
        // the plug-in's return channel.
        var result = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        await host.Deliver(create(new CommandHeader(new ReturnChannel(r => { result.TrySetResult(r); return ValueTask.CompletedTask; }))));
        await TestHost.Until(() => result.Task.IsCompleted);
        // Reading Result is non-blocking here because Until has already seen the task complete.
        Assert.IsType<SuccessfulResult>(result.Task.Result);
    }

    private static Task GoOnline(TestHost host) => Command(host, h => new EnableOnlineModeCommand { Header = h, SessionId = 7, PossibleBreakpoints = [] });

    private static OnlineVariableViewModel? Row(StEditorPresenter tab, string name) =>
        tab.OnlineVariablesPresenter?.ViewModel.OnlineVariables.SelectMany(r => r.Children.Prepend(r)).FirstOrDefault(r => r.Name == name);

    /// <summary>Double-taps the row's prepared-value cell (in a shown window) and returns the force window it opens.</summary>
    private static ForceWindowPresenter OpenForceWindow(OnlineVariablesPresenter table, OnlineVariableViewModel row)
    {
        ForceWindowPresenter? opened = null;
        // The registered callback captures the presenter of the window the command opens, instead
        // of showing it.
        table.ForceWindowRegistrator.Register((presenter, _, _) => opened = presenter);
        var cell = new Panel { DataContext = row };
        // The command is given a cell, and the row reaches it through the cell's DataContext; the
        // cell is shown in a window first.
        new Window { Content = cell }.Show();
        table.PreparedValueDoubleTappedCommand.Execute(cell);
        return opened!;
    }

    /// <summary>The host hands the plug-in's VariableValueChangedEvent to the device, as the example host does.</summary>
    private static async Task ToDevice(TestHost host)
    {
        await TestHost.Until(() => host.Events.Of<VariableValueChangedEvent>().Any());
        // Single expects exactly one value change event so far and throws if there are more.
        await host.Device.Handle(host.Events.Of<VariableValueChangedEvent>().Single());
    }

    [AvaloniaFact]
    public async Task Online_mode_gives_every_tab_the_live_table_and_a_read_only_editor_and_offline_takes_them_away()
    {
        var host = new TestHost();
        var main = await host.Open("Main");
        var counter = await host.Open("Counter", Constants.FunctionBlockPluginName);

        await GoOnline(host);
        // Add is opened after going online and still gets the live table.
        var add = await host.Open("Add", Constants.FunctionPluginName);

        StEditorPresenter[] tabs = [main, counter, add];
        await TestHost.Until(() => tabs.All(t => t.OnlineVariablesPresenter is not null));
        Assert.All(tabs, t => Assert.True(t.TextEditor.ViewModel.IsOnlineModeEnabled));
        // Completion is switched off while online and comes back after DisableOnlineModeCommand.
        Assert.False(main.TextEditor.RequestCompletionCommand.CanExecute(null));

        await Command(host, h => new DisableOnlineModeCommand { Header = h });

        await TestHost.Until(() => tabs.All(t => t.OnlineVariablesPresenter is null));
        Assert.All(tabs, t => Assert.False(t.TextEditor.ViewModel.IsOnlineModeEnabled));
        Assert.True(main.TextEditor.RequestCompletionCommand.CanExecute(null));
    }

    [AvaloniaFact]
    public async Task Values_read_from_the_device_reach_the_rows_of_their_own_tab()
    {
        var host = new TestHost();
        var main = await host.Open("Main");
        var counter = await host.Open("Counter", Constants.FunctionBlockPluginName);

        await GoOnline(host);

        // Waits for a nested row, since children arrive with their parent.
        await TestHost.Until(() => Row(main, "ticks.count") is not null);
        Assert.Equal(["counter", "limit", "running", "ticks"], main.OnlineVariablesPresenter!.ViewModel.OnlineVariables.Select(r => r.Name));
        // The value comes from the device, and matches limit's declared start value of 10.
        Assert.Equal("10", Row(main, "limit")!.VariableValue.Value);
        Assert.Equal(["ticks.enable", "ticks.count"], Row(main, "ticks")!.Children.Select(r => r.Name));
        // Counter's members live in Main's instance: Counter's own tab still waits.
        Assert.All(counter.OnlineVariablesPresenter!.ViewModel.OnlineVariables, r => Assert.Equal(Guid.Empty, r.UniqueId));
    }

    [AvaloniaFact]
    public async Task A_prepared_value_that_does_not_parse_for_its_type_shows_the_error()
    {
        var host = new TestHost();
        var main = await host.Open("Main");
        await GoOnline(host);
        await TestHost.Until(() => Row(main, "limit") is not null);
        var force = OpenForceWindow(main.OnlineVariablesPresenter!, Row(main, "limit")!);
        // The force window opens holding the row's current value.
        Assert.Equal("10", force.ViewModel.Value);

        // "ten" cannot be read as an INT, so the device rejects it after the write.
        force.ViewModel.Value = "ten";
        await force.WriteCommand.ExecuteAsync(null);
        await ToDevice(host);

        await TestHost.Until(() => force.ViewModel.Error is not null);
        Assert.Contains("INT", force.ViewModel.Error);
        Assert.True(force.ViewModel.CanCloseWindow);
        // The rejected write leaves the device value unchanged.
        Assert.Equal("10", Row(main, "limit")!.VariableValue.Value);
    }

    [AvaloniaFact]
    public async Task A_prepared_value_is_shown_until_the_device_writes_it_then_the_value_comes_back_and_the_prepared_one_resets()
    {
        var host = new TestHost();
        var main = await host.Open("Main");
        await GoOnline(host);
        await TestHost.Until(() => Row(main, "counter") is not null);
        var row = Row(main, "counter")!;
        var force = OpenForceWindow(main.OnlineVariablesPresenter!, row);

        force.ViewModel.Value = "5";
        // IsForced goes with the prepared value, so the write below forces the variable.
        force.ViewModel.IsForced = true;
        await force.PrepareCommand.ExecuteAsync(null);
        await ToDevice(host);

        // The prepared value shows in the row while the live value is still 0.
        await TestHost.Until(() => row.PreparedValue.Value == "5");
        Assert.True(row.PreparedValue.IsForced);
        Assert.Equal("0", row.VariableValue.Value);

        // Only now does the device apply what was prepared.
        await host.Device.WritePreparedValues();

        // After the write, the prepared cell resets to "" and the live value becomes 5.
        await TestHost.Until(() => row.PreparedValue.Value == "" && row.VariableValue.Value == "5");
        Assert.True(row.VariableValue.IsForced);
    }
}
