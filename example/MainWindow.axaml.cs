// The example host's window: the project's components, the open tabs (documents of the plug-in's
// factories), the active tab's variable table, and a status line with command results and events.
using System.Collections.ObjectModel;
using AgentModel;
using AgentModel.Contract;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using EditorModule.Messages.Events;
using EditorModule.MessageSystem;
using StEditor.Application;
using StEditor.Application.Domain;
using StEditor.Infrastructure;
using UniformResourceName;

namespace StEditor.Example;

public sealed partial class HostComponent(Guid uId, string name, string type) : ObservableObject
{
    private bool _hasError;

    public Guid UId { get; } = uId;
    public string Name { get; set; } = name;
    public string Type { get; } = type;
    public bool HasError { get => _hasError; set => SetProperty(ref _hasError, value); }
}

public partial class MainWindow : Window, IEventHandler
{
    private readonly StEditorPlugin _plugin;
    private readonly ObservableCollection<HostComponent> _components = [];
    private readonly ObservableCollection<TabDocument> _tabs = [];

    public MainWindow() : this(Directory.GetCurrentDirectory())
    {
    }

    public MainWindow(string projectFolder)
    {
        InitializeComponent();
        Components.ItemsSource = _components;
        Tabs.ItemsSource = _tabs;
        var errors = Agent.Start<Exception>("HostErrors", e => Show($"Error: {e.Message}"), null, null, null);
        var log = Agent.Start<LogMessage>("HostLog", m => Show(m.Text), null, null, null);
        _plugin = new StEditorPlugin(projectFolder, this, new MessageDispatcherWithConfirmation(), errors, log);
        foreach (var component in _plugin.Repository.Components)
        {
            _components.Add(new HostComponent(component.UId, component.Name, component.Type));
        }

        Title = $"ST editor - {projectFolder}";
        _ = Deliver(new ProjectCreatedEvent { FileName = projectFolder });
    }

    private HostComponent? Selected => Components.SelectedItem as HostComponent;

    /// <summary>The host's event handler: error marks in the component list, anything else in the status line.</summary>
    public Task Send(object @event)
    {
        Dispatcher.UIThread.Post(() =>
        {
            switch (@event)
            {
                case ComponentErrorDetectedEvent detected:
                    Mark(detected.ComponentUId, true);
                    break;
                case ComponentErrorFixedEvent fixedEvent:
                    Mark(fixedEvent.ComponentUId, false);
                    break;
                default:
                    Show($"Event: {@event}");
                    break;
            }
        });
        return Task.CompletedTask;
    }

    private void Mark(Guid componentUId, bool hasError)
    {
        foreach (var component in _components.Where(c => c.UId == componentUId))
        {
            component.HasError = hasError;
        }
    }

    /// <summary>Hands a command or event to every consumer of the plug-in, as the IDE's message system does.</summary>
    private Task Deliver(object message) => Task.WhenAll(_plugin.MessageConsumers.Select(consumer => consumer.Consume(message)));

    private Task Show(string text)
    {
        Dispatcher.UIThread.Post(() => Status.Text = text);
        return Task.CompletedTask;
    }

    private static string PluginName(string componentType) => componentType switch
    {
        Component.Function => Constants.FunctionPluginName,
        Component.FunctionBlock => Constants.FunctionBlockPluginName,
        _ => Constants.ProgramPluginName
    };

    private async void OnOpen(object? sender, RoutedEventArgs e)
    {
        if (Selected is not { } component)
        {
            return;
        }

        if (_tabs.FirstOrDefault(tab => tab.UniqueId == component.UId) is { } open)
        {
            Tabs.SelectedItem = open;
            return;
        }

        var factory = _plugin.DocumentFactories.First(f => f.DocumentUrn == Urn.FromNss(PluginName(component.Type)));
        if (await factory.CreateDocument(component.UId) is { } document)
        {
            _tabs.Add(document);
            Tabs.SelectedItem = document;
        }
    }

    private void OnCloseTab(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is TabDocument tab && tab.OnClose())
        {
            _tabs.Remove(tab);
        }
    }
}
