// Test helper: the headless Avalonia application and a host that starts the plug-in on a copy of
// the example's sample project, as the example host does.
using System.Collections.Concurrent;
using AgentModel;
using AgentModel.Contract;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using EditorModule.MessageSystem;
using EditorModule.OnlineMode;
using StEditor.Application;
using StEditor.Infrastructure;
using StEditor.Infrastructure.Adapters.Presenters;
using StEditor.Infrastructure.Details;
using UniformResourceName;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(StEditor.Tests.TestHost))]

namespace StEditor.Tests;

internal sealed class TestHost
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<Avalonia.Application>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public Recorder<object> Events { get; } = new();
    public ConcurrentQueue<Exception> Errors { get; } = new();
    public string Folder { get; }
    public StEditorPlugin Plugin { get; }
    public PlcDevice Device { get; }

    public TestHost()
    {
        Folder = Directory.CreateTempSubdirectory("steditor").FullName;
        var sample = Path.Combine(FindRoot(), "example", "SampleProject", "POU");
        Directory.CreateDirectory(Path.Combine(Folder, "POU"));
        foreach (var file in Directory.GetFiles(sample))
        {
            File.Copy(file, Path.Combine(Folder, "POU", Path.GetFileName(file)));
        }

        var errors = Agent.Start<Exception>("errors", e => { Errors.Enqueue(e); return Task.CompletedTask; }, null, null, null);
        var log = Agent.Start<LogMessage>("log", _ => Task.CompletedTask, null, null, null);
        Device = new PlcDevice(Deliver, TimeSpan.FromMilliseconds(50));
        Plugin = new StEditorPlugin(Folder, Events, new MessageDispatcherWithConfirmation(), errors, log, Device);
    }

    private static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory!.FullName, "example")))
        {
            directory = directory.Parent;
        }

        return directory.FullName;
    }

    /// <summary>Hands a command or event to every consumer of the plug-in, as the host does.</summary>
    public Task Deliver(object message) => Task.WhenAll(Plugin.MessageConsumers.Select(consumer => consumer.Consume(message)));

    /// <summary>Sends a command to the named plug-in's consumer, as the host does, and answers the one result
    /// its return channel gets.</summary>
    public async Task<object> Command(string pluginName, Func<CommandHeader, ReturnAddressCommand> create)
    {
        var results = new Recorder<object>();
        var header = new CommandHeader(new ReturnChannel(result => new ValueTask(results.Send(result))));
        var consumed = Plugin.MessageConsumers.Single(c => c.PluginUrn == Urn.FromNss(pluginName)).Consume(create(header));
        await Until(() => !results.Messages.IsEmpty);
        await consumed;
        return results.Messages.Single();
    }

    public Guid UId(string name) => Plugin.Repository.Components.Single(c => c.Name == name).UId;

    public async Task<StEditorPresenter> Open(string name, string pluginName = Constants.ProgramPluginName)
    {
        var factory = Plugin.DocumentFactories.Single(f => f.DocumentUrn == Urn.FromNss(pluginName));
        return (StEditorPresenter)(await factory.CreateDocument(UId(name)))!;
    }

    /// <summary>Shows the tab (or its variable table, as the host does) in a headless window with the host's themes, so its editor and margins load.</summary>
    public static Window Show(object tab)
    {
        if (!Avalonia.Application.Current!.Styles.OfType<FluentTheme>().Any())
        {
            Avalonia.Application.Current.Styles.Add(new FluentTheme());
            Avalonia.Application.Current.Styles.Add(new StyleInclude(new Uri("avares://StEditor.Tests/"))
                                                    { Source = new Uri("avares://AvaloniaEdit/Themes/Fluent/AvaloniaEdit.xaml") });
            Avalonia.Application.Current.Styles.Add(new StyleInclude(new Uri("avares://StEditor.Tests/"))
                                                    { Source = new Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml") });
        }

        var window = new Window { Width = 900, Height = 700, Content = tab, DataTemplates = { new ViewLocator() } };
        window.Show();
        return window;
    }

    /// <summary>Polls until the condition holds (agents handle messages on their own threads); on the UI thread it
    /// also runs the work they queued there.</summary>
    public static async Task Until(Func<bool> condition, int timeoutMs = 5000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException();
            if (Dispatcher.UIThread.CheckAccess()) Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
    }
}
