// Application layer of the ST editor plug-in: what the breakpoint, debugger
// and online-mode orchestrators start from, and the messages that configure a new breakpoint.
using System.Collections.Immutable;
using EditorModule.MessageSystem;
using EditorModule.Messages.OnlineMode.Values;
using FunctionalProgramming;
using StEditor.Application.BoundaryObjects;
using UniformResourceName;

namespace StEditor.Application.ApplicationLayer.Debug;

public sealed record ShowDebuggerLocationOrchestratorContext(ReturnChannel ReturnChannel, CompletionHeader Header);

public sealed record RemoveOnlineVariablesContext(Guid ComponentUId, FList<Guid> VariableUIds, ReturnChannel ReturnChannel, CompletionHeader Header);

public sealed record EnableOnlineModeContext(ReturnChannel ReturnChannel, ImmutableArray<BreakpointLocation> PossibleBreakpoints, int SessionId, CompletionHeader Header);

public sealed record DisableOnlineModeContext(CompletionHeader Header, ReturnChannel ReturnChannel);

public sealed record RemoveBreakpointContext(BreakpointData Breakpoint, Urn EditorUrn, bool IsOnlineModeEnabled);

/// <summary>Sets a new breakpoint on the device as well (online mode).</summary>
public sealed record ConfigureForOnlineMode(BreakpointData Breakpoint, Urn EditorUrn);

/// <summary>Keeps a new breakpoint in the project only (offline).</summary>
public sealed record ConfigureForOfflineMode(BreakpointData Breakpoint, Urn EditorUrn);
