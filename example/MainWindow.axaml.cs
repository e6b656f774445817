// The example host's window: the project's components, the open tabs (documents of the plug-in's
// factories), the active tab's variable table, and a status line with command results and events.
using System.Collections.ObjectModel;
using AgentModel;
using AgentModel.Contract;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Immutable;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.VisualTree;
using EditorModule.Messages;
using EditorModule.Messages.CommandResults;
using EditorModule.Messages.CommandResults.OnlineMode;
using EditorModule.Messages.Commands;
using EditorModule.Messages.Commands.OnlineMode;
using EditorModule.Messages.Events;
using EditorModule.Messages.Events.OnlineMode;
using EditorModule.Messages.OnlineMode.Values;
using EditorModule.MessageSystem;
using EditorModule.OnlineMode;
using StEditor.Infrastructure.Adapters.ViewModels;
using StEditor.Application;
using StEditor.Application.Domain;
using StEditor.Infrastructure;
using UniformResourceName;

namespace StEditor.Example;

public sealed partial class HostComponent(Guid uId, string name, string type) : ObservableObject
{
    /// <summary>
    /// Backing field for HasError, so that changes go through SetProperty.
    /// </summary>
    private bool _hasError;

    public Guid UId { get; } = uId;
    public string Name { get; set; } = name;
    public string Type { get; } = type;
    /// <summary>
    /// SetProperty raises PropertyChanged only when the value actually changes, which updates the
    /// error mark in the list.
    /// </summary>
    public bool HasError { get => _hasError; set => SetProperty(ref _hasError, value); }
}

public partial class MainWindow : Window, IEventHandler
{
    private readonly StEditorPlugin _plugin;
    private readonly PlcDevice _device;
    private readonly string _projectFolder;
    /// <summary>
    /// The list's items; RefreshComponents rebuilds them from the repository at start and after
    /// every command result.
    /// </summary>
    private readonly ObservableCollection<HostComponent> _components = [];
    /// <summary>
    /// At most one tab per component UId, because OnOpen selects an existing tab instead of opening
    /// a second one.
    /// </summary>
    private readonly ObservableCollection<TabDocument> _tabs = [];

    /// <summary>
    /// Uses the current directory as the project folder.
    /// </summary>
    public MainWindow() : this(Directory.GetCurrentDirectory())
    {
    }

    public MainWindow(string projectFolder)
    {
        // The named controls (Components, Tabs, Status, NameBox) are used only after this call.
        InitializeComponent();
        Components.ItemsSource = _components;
        Tabs.ItemsSource = _tabs;
        // Exceptions reported to this agent, and log messages to the next, end up in the status
        // line.
        var errors = Agent.Start<Exception>("HostErrors", e => Show($"Error: {e.Message}"), null, null, null);
        var log = Agent.Start<LogMessage>("HostLog", m => Show(m.Text), null, null, null);
        _projectFolder = projectFolder;
        // Deliver reads _plugin when it is called, not here, so the device can be built before the
        // plug-in that consumes its messages.
        _device = new PlcDevice(Deliver);
        // The window itself is the plug-in's event handler, so plug-in events arrive in Send.
        _plugin = new StEditorPlugin(projectFolder, this, new MessageDispatcherWithConfirmation(), errors, log, _device);
        // Fills the list from the repository the plug-in has just loaded.
        RefreshComponents();

        Title = $"ST editor - {projectFolder}";
        // Fire-and-forget: each consumer gets the event with the project folder as FileName.
        _ = Deliver(new ProjectCreatedEvent { FileName = projectFolder });
    }

    /// <summary>
    /// Null when nothing is selected or the selected item is not a HostComponent.
    /// </summary>
    private HostComponent? Selected => Components.SelectedItem as HostComponent;

    /// <summary>The host's event handler: error marks in the component list, anything else in the status line.</summary>
    public Task Send(object @event)
    {
        // Events are handled on the UI thread, and the returned task completes at once, before the
        // posted work has run.
        Dispatcher.UIThread.Post(() =>
        {
            switch (@event)
            {
                // Detected and fixed errors only flip the mark of the matching list entries.
                case ComponentErrorDetectedEvent detected:
                    Mark(detected.ComponentUId, true);
                    break;
                case ComponentErrorFixedEvent fixedEvent:
                    Mark(fixedEvent.ComponentUId, false);
                    break;
                case VariableValueChangedEvent changed:
                    // Value changes go to the simulated device instead of the status line.
                    _ = _device.Handle(changed);
                    break;
                default:
                    Show($"Event: {@event}");
                    break;
            }
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Marks every entry with that UId; an unknown UId changes nothing.
    /// </summary>
    private void Mark(Guid componentUId, bool hasError)
    {
        foreach (var component in _components.Where(c => c.UId == componentUId))
        {
            component.HasError = hasError;
        }
    }

    /// <summary>Hands a command or event to every consumer of the plug-in, as the IDE's message system does.</summary>
    private Task Deliver(object message) => Task.WhenAll(_plugin.MessageConsumers.Select(consumer => consumer.Consume(message)));

    /// <summary>
    /// Posted to the UI thread; each message replaces the previous one, so only the latest is
    /// visible.
    /// </summary>
    private Task Show(string text)
    {
        Dispatcher.UIThread.Post(() => Status.Text = text);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Anything other than FUNCTION or FUNCTION_BLOCK, including PROGRAM, maps to the program
    /// plug-in; e.g. "FUNCTION_BLOCK" gives "StEditor.FunctionBlock".
    /// </summary>
    private static string PluginName(string componentType) => componentType switch
    {
        Component.Function => Constants.FunctionPluginName,
        Component.FunctionBlock => Constants.FunctionBlockPluginName,
        _ => Constants.ProgramPluginName
    };

    /// <summary>
    /// Async void, as an event handler; exceptions thrown after the await surface on the UI thread.
    /// </summary>
    private async void OnOpen(object? sender, RoutedEventArgs e)
    {
        if (Selected is not { } component)
        {
            return;
        }

        // A component already open in a tab is only brought to the front.
        if (_tabs.FirstOrDefault(tab => tab.UniqueId == component.UId) is { } open)
        {
            Tabs.SelectedItem = open;
            return;
        }

        // First throws InvalidOperationException when no factory has the Urn for this component
        // type.
        var factory = _plugin.DocumentFactories.First(f => f.DocumentUrn == Urn.FromNss(PluginName(component.Type)));
        // When the factory returns null, no tab is added.
        if (await factory.CreateDocument(component.UId) is { } document)
        {
            _tabs.Add(document);
            Tabs.SelectedItem = document;
        }
    }

    /// <summary>
    /// The tab stays open when its OnClose returns false.
    /// </summary>
    private void OnCloseTab(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is TabDocument tab && tab.OnClose())
        {
            _tabs.Remove(tab);
        }
    }

    /// <summary>The component list follows the project: new, renamed and removed components (the selection stays); a removed component's tab closes.</summary>
    private void RefreshComponents()
    {
        // A copy taken under the repository's lock, so later repository changes do not alter it.
        var components = _plugin.Repository.Components;
        // The entries are recreated, so error marks are carried over by UId.
        var errors = _components.Where(c => c.HasError).Select(c => c.UId).ToHashSet();
        // Remembered before Clear, which drops the selection.
        var selected = Selected?.UId;
        _components.Clear();
        foreach (var component in components)
        {
            _components.Add(new HostComponent(component.UId, component.Name, component.Type) { HasError = errors.Contains(component.UId) });
        }

        // Restores the selection; it becomes null when the selected component no longer exists.
        Components.SelectedItem = _components.FirstOrDefault(c => c.UId == selected);

        // ToList takes a snapshot because the loop removes items from _tabs; here a tab closes
        // whatever OnClose returns.
        foreach (var tab in _tabs.Where(tab => components.All(c => c.UId != tab.UniqueId)).ToList())
        {
            tab.OnClose();
            _tabs.Remove(tab);
        }
    }

    private static string Describe(object result) => result switch
    {
        SuccessfulResult => "done",
        FailedResult failed => $"failed: {failed.Message}",
        SystemErrorResult error => $"error: {error.Exception.Message}",
        BreakpointsResult breakpoints => $"{breakpoints.Breakpoints.Length} breakpoint(s): " +
                                         string.Join(", ", breakpoints.Breakpoints.Select(b => $"line {b.Line}")),
        _ => result.ToString() ?? string.Empty
    };

    /// <summary>Sends a command to the plug-in that owns it; its result comes back on the return channel to the status line.</summary>
    private Task Command(string pluginName, string what, Func<CommandHeader, ReturnAddressCommand> create, Action<object>? onResult = null)
    {
        // The result arrives on another thread, so the status line, the component list and
        // onResult are updated on the UI thread, in that order.
        var header = new CommandHeader(new ReturnChannel(result =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                Show($"{what}: {Describe(result)}");
                // Create, rename, import and remove change the repository, so the list is rebuilt
                // after every result.
                RefreshComponents();
                onResult?.Invoke(result);
            });
            return ValueTask.CompletedTask;
        }));
        // First throws InvalidOperationException when no consumer has the Urn built from
        // pluginName.
        return _plugin.MessageConsumers.First(c => c.PluginUrn == Urn.FromNss(pluginName)).Consume(create(header));
    }

    /// <summary>
    /// Without a selection nothing is sent; the status label carries the component's name.
    /// </summary>
    private Task ComponentCommand(string what, Func<CommandHeader, HostComponent, ReturnAddressCommand> create)
        => Selected is { } component ? Command(PluginName(component.Type), $"{what} {component.Name}", header => create(header, component)) : Task.CompletedTask;

    /// <summary>
    /// The text box, trimmed; empty when it holds no text.
    /// </summary>
    private string NameText => NameBox.Text?.Trim() ?? string.Empty;

    /// <summary>
    /// The menu item's Tag holds the type keyword; the new component gets a fresh UId and the
    /// project folder as its path.
    /// </summary>
    private void OnCreate(object? sender, RoutedEventArgs e)
        => _ = Command(PluginName((string)((MenuItem)sender!).Tag!), $"Create {NameText}",
                       header => new CreateComponentCommand { Header = header, ComponentName = NameText, ComponentUId = Guid.NewGuid(), ComponentPath = _projectFolder });

    private void OnImport(object? sender, RoutedEventArgs e)
    {
        var path = NameText;
        // The plug-in is chosen by the first word of the file's first line, e.g. "FUNCTION_BLOCK
        // Motor" goes to the function-block plug-in; a missing file goes to the program plug-in.
        var type = File.Exists(path) ? File.ReadLines(path).First().Split(' ')[0] : Component.Program;
        _ = Command(PluginName(type), $"Import {path}",
                    header => new OpenComponentFromFileCommand { Header = header, ComponentUId = Guid.NewGuid(), FileNames = [path] });
    }

    private void OnSave(object? sender, RoutedEventArgs e)
        => _ = ComponentCommand("Save", (header, c) => new SaveComponentCommand { Header = header, ComponentUId = c.UId });

    private void OnBuild(object? sender, RoutedEventArgs e)
        => _ = ComponentCommand("Build", (header, c) => new BuildComponentCommand { Header = header, ComponentUId = c.UId });

    private void OnVerify(object? sender, RoutedEventArgs e)
        => _ = ComponentCommand("Verify", (header, c) => new VerifyComponentCommand { Header = header, ComponentUId = c.UId });

    private void OnRollback(object? sender, RoutedEventArgs e)
        => _ = ComponentCommand("Roll back", (header, c) => new RollbackComponentChangesCommand { Header = header, ComponentUId = c.UId });

    private void OnRemove(object? sender, RoutedEventArgs e)
        => _ = ComponentCommand("Remove", (header, c) => new RemoveComponentCommand { Header = header, ComponentUId = c.UId });

    private void OnRename(object? sender, RoutedEventArgs e)
        => _ = ComponentCommand("Rename", (header, c) => new RenameComponentCommand { Header = header, ComponentUId = c.UId, NewName = NameText });

    private void OnSyncName(object? sender, RoutedEventArgs e)
        => _ = ComponentCommand("Sync name", (header, c) => new SyncComponentNameCommand { Header = header, ComponentUId = c.UId, NewName = NameText });

    private void OnChangeFileName(object? sender, RoutedEventArgs e)
        => _ = ComponentCommand("Change file name", (header, c) => new ChangeFileNameByComponentCommand { Header = header, ComponentUId = c.UId });

    /// <summary>
    /// Each consumer gets its own ResetCommand and return channel, so the status line ends up
    /// showing whichever result comes last.
    /// </summary>
    private void OnReset(object? sender, RoutedEventArgs e)
    {
        foreach (var consumer in _plugin.MessageConsumers)
        {
            _ = Command(consumer.PluginUrn.Nss, $"Reset {consumer.PluginUrn}", header => new ResetCommand { Header = header });
        }
    }

    /// <summary>
    /// Breakpoints are requested from the program plug-in only.
    /// </summary>
    private void OnRequestBreakpoints(object? sender, RoutedEventArgs e)
        => _ = Command(Constants.ProgramPluginName, "Breakpoints", header => new RequestBreakpointsCommand { Header = header });

    private void OnRemoveAllBreakpoints(object? sender, RoutedEventArgs e)
        => _ = Command(Constants.ProgramPluginName, "Remove all breakpoints", header => new RemoveAllBreakpointsCommand { Header = header });

    /// <summary>As a debugger would: the location is the line of the active tab's first breakpoint.</summary>
    private void OnUpdateDebuggerLocation(object? sender, RoutedEventArgs e)
    {
        // Needs an active tab whose component is still in the list.
        if (Tabs.SelectedItem is not TabDocument tab || _components.FirstOrDefault(c => c.UId == tab.UniqueId) is not { } component)
        {
            return;
        }

        // Two steps: the breakpoints are requested first, and the location is sent from within the
        // result callback.
        _ = Command(Constants.ProgramPluginName, "Breakpoints", header => new RequestBreakpointsCommand { Header = header }, result =>
        {
            // Takes the first breakpoint of this tab's component in the returned order; if there
            // is none, nothing is sent.
            if (result is BreakpointsResult { Breakpoints: var breakpoints } && breakpoints.FirstOrDefault(b => b.ComponentUId == tab.UniqueId) is { } first)
            {
                _ = Command(PluginName(component.Type), "Debugger location", header => new UpdateDebuggerLocationCommand
                {
                    Header = header, ComponentUId = tab.UniqueId, Range = new SourceRange(first.Line, first.Offset, first.Line, first.Offset + 1)
                });
            }
        });
    }

    private void OnShowDebuggerLocation(object? sender, RoutedEventArgs e)
        => _ = Command(Constants.ProgramPluginName, "Show debugger location", header => new ShowDebuggerLocationCommand { Header = header });

    private void OnRemoveDebuggerMarker(object? sender, RoutedEventArgs e)
    {
        if (Tabs.SelectedItem is TabDocument tab && _components.FirstOrDefault(c => c.UId == tab.UniqueId) is { } component)
        {
            _ = Command(PluginName(component.Type), "Remove debugger marker", header => new RemoveDebuggerMarkerCommand { Header = header, ComponentUId = tab.UniqueId });
        }
    }

    /// <summary>The candidate breakpoint lines are the components' non-blank lines (as a PLC compiler would report them).</summary>
    private void OnGoOnline(object? sender, RoutedEventArgs e)
    {
        var lines = _plugin.Repository.Components.SelectMany(c => c.Body.Split('\n').Select((text, index) => (c.UId, text, index)))
                           .Where(l => !string.IsNullOrWhiteSpace(l.text))
                           .Select(l => new BreakpointLocation(l.UId, l.index + 1, l.text.Length - l.text.TrimStart().Length));
        _ = Command(Constants.ProgramPluginName, "Go online", header => new EnableOnlineModeCommand
        {
            Header = header, SessionId = Random.Shared.Next(1, 10000), PossibleBreakpoints = [.. lines]
        });
    }

    private void OnGoOffline(object? sender, RoutedEventArgs e)
        => _ = Command(Constants.ProgramPluginName, "Go offline", header => new DisableOnlineModeCommand { Header = header });

    /// <summary>
    /// Fire-and-forget; the device writes its prepared values.
    /// </summary>
    private void OnWritePreparedValues(object? sender, RoutedEventArgs e) => _ = _device.WritePreparedValues();

    private void OnRemoveOnlineVariables(object? sender, RoutedEventArgs e)
    {
        if (Tabs.SelectedItem is not TabDocument tab || _components.FirstOrDefault(c => c.UId == tab.UniqueId) is not { } component)
        {
            return;
        }

        // UIds of the selected rows in every TreeDataGrid under the tab control; a grid with no
        // row selection adds none.
        var selected = Tabs.GetVisualDescendants().OfType<TreeDataGrid>()
                           .SelectMany(grid => grid.RowSelection?.SelectedItems.OfType<OnlineVariableViewModel>() ?? [])
                           .Select(variable => variable.UniqueId).ToList();
        // The device drops the variables before the plug-in is told to remove them from the tab.
        _device.Remove(selected);
        _ = Command(PluginName(component.Type), "Remove online variables", header => new RemoveOnlineVariablesCommand
        {
            Header = header, ComponentUId = tab.UniqueId, VariableUIds = [.. selected]
        });
    }
}
