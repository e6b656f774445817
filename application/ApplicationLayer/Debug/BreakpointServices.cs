// Application layer of the ST editor plug-in: the project's breakpoints (per component, in
// editor lines) and the services that add, remove, keep up to date, remove all and report them; online they are set on the device.
using System.Collections.Immutable;
using AgentModel.Contract;
using AgentModel.Implementations.Saga;
using EditorModule.Messages.CommandResults.OnlineMode;
using EditorModule.Messages.OnlineMode.Values;
using EditorModule.MessageSystem;
using EditorModule.OnlineMode;
using FunctionalProgramming;
using StEditor.Application.ApplicationLayer.Debug.UpdateBreakpointCollectionOrchestrator;
using StEditor.Application.BoundaryObjects;
using StEditor.Application.Domain;
using StEditor.Application.Messages.StEditorPresenter;

namespace StEditor.Application.ApplicationLayer.Debug;

/// <summary>The breakpoints of every component (safe to use from several threads); one per plug-in.</summary>
public sealed class BreakpointStore
{
    private readonly Lock _gate = new();
    private readonly Dictionary<Guid, ImmutableList<BreakpointData>> _breakpoints = [];

    public ImmutableList<BreakpointData> Get(Guid componentUId)
    {
        lock (_gate)
        {
            return _breakpoints.GetValueOrDefault(componentUId, []);
        }
    }

    public IReadOnlyList<BreakpointData> All
    {
        get
        {
            lock (_gate)
            {
                return [.. _breakpoints.Values.SelectMany(list => list)];
            }
        }
    }

    /// <summary>Replaces the component's set by change(set) in one step and returns the new set.</summary>
    public ImmutableList<BreakpointData> Update(Guid componentUId, Func<ImmutableList<BreakpointData>, ImmutableList<BreakpointData>> change)
    {
        lock (_gate)
        {
            return _breakpoints[componentUId] = change(_breakpoints.GetValueOrDefault(componentUId, []));
        }
    }

    /// <summary>Removes every breakpoint; returns the components that had some.</summary>
    public IReadOnlyList<Guid> Clear()
    {
        lock (_gate)
        {
            var components = _breakpoints.Keys.ToList();
            _breakpoints.Clear();
            return components;
        }
    }

    public static IEnumerable<BreakpointLocation> Locations(IEnumerable<BreakpointData> breakpoints) =>
        breakpoints.Select(b => new BreakpointLocation(b.ComponentUId, b.LineNumber, b.Offset));
}

/// <summary>
/// The breakpoint services of the tabs (add, remove, upkeep while editing) and of the host (remove all, poll).
/// A stored breakpoint is Enabled; one line holds one breakpoint. Online, a component's whole set is set on the device.
/// The presenter manager comes lazily: it takes these services in its own constructor.
/// </summary>
public sealed class BreakpointServices(
    BreakpointStore store,
    ComponentRepository repository,
    Lazy<IReplyAgent> presenterManager,
    PlcDevice device,
    IAgent<Exception> errorHandler)
    : IAddNewBreakpointServiceFactory, IRemoveBreakpointServiceFactory, IUpdateComponentBreakpointsService,
      IUpdateBreakpointCollectionServiceFactory, IPollBreakpointsService
{
    /// <summary>Configured with ConfigureForOnlineMode or ConfigureForOfflineMode; Start stores the breakpoint and
    /// answers the tab with SetBreakpoints (the component's whole set, resolved).</summary>
    public IConfigurableOrchestrator Create() => new Configured(async configuration =>
    {
        var (breakpoint, isOnline) = configuration switch
        {
            ConfigureForOnlineMode online => (online.Breakpoint, true),
            ConfigureForOfflineMode offline => (offline.Breakpoint, false),
            _ => throw new NotSupportedException($"A new breakpoint cannot be configured by {configuration?.GetType().Name}.")
        };
        var set = store.Update(breakpoint.ComponentUId, list => list.RemoveAll(b => b.LineNumber == breakpoint.LineNumber)
                                                                    .Add(breakpoint with { State = BreakpointDisplayState.Enabled })
                                                                    .Sort((a, b) => a.LineNumber.CompareTo(b.LineNumber)));
        SetOnDevice(breakpoint.ComponentUId, set, isOnline);
        await presenterManager.Value.SendToTab(breakpoint.ComponentUId, new SetBreakpoints([.. set]));
    }, errorHandler);

    public IOrchestrator Create(RemoveBreakpointContext context) => new WorkOrchestrator(() => DebugWork.Reporting(errorHandler, () =>
    {
        var breakpoint = context.Breakpoint;
        var set = store.Update(breakpoint.ComponentUId, list => list.RemoveAll(b => b.LineNumber == breakpoint.LineNumber));
        SetOnDevice(breakpoint.ComponentUId, set, context.IsOnlineModeEnabled);
        return Task.CompletedTask;
    }));

    /// <summary>The tab's current set after an edit (lines moved, breakpoints on removed lines dropped).</summary>
    public Task UpdateBy(Guid componentUId, FList<BreakpointData> breakpoints, bool isOnlineModeEnabled)
    {
        var set = store.Update(componentUId, _ => [.. breakpoints]);
        SetOnDevice(componentUId, set, isOnlineModeEnabled);
        return Task.CompletedTask;
    }

    /// <summary>Configured with ConfigureForRemoveAll: removes every breakpoint, from the device and the open tabs too.</summary>
    public IConfigurableOrchestrator Create(CompletionHeader header) => new Configured(async configuration =>
    {
        var returnChannel = (configuration as ConfigureForRemoveAll
                             ?? throw new NotSupportedException($"Breakpoints cannot be updated by {configuration?.GetType().Name}."))
            .ReturnChannel;
        await DebugWork.Answering(returnChannel, header, async () =>
        {
            foreach (var componentUId in store.Clear())
            {
                device.SetBreakpoints(componentUId, []);
            }

            foreach (var component in repository.Components)
            {
                await presenterManager.Value.SendToTab(component.UId, new SetBreakpoints(FList<BreakpointData>.Empty));
            }
        }).Start();
    }, errorHandler);

    /// <summary>Answers the project's breakpoints (BreakpointsResult).</summary>
    public Task Start(ReturnChannel returnChannel) =>
        returnChannel.Send(new BreakpointsResult([.. BreakpointStore.Locations(store.All)])).AsTask();

    private void SetOnDevice(Guid componentUId, IEnumerable<BreakpointData> set, bool isOnline)
    {
        if (isOnline)
        {
            device.SetBreakpoints(componentUId, BreakpointStore.Locations(set));
        }
    }

    /// <summary>Keeps the configuring message Send gives and runs the work with it on Start.</summary>
    private sealed class Configured(Func<object?, Task> work, IAgent<Exception> errorHandler) : IConfigurableOrchestrator
    {
        private object? _configuration;

        public Task Send(object message)
        {
            _configuration = message;
            return Task.CompletedTask;
        }

        public Task Start() => DebugWork.Reporting(errorHandler, () => work(_configuration));
    }
}
