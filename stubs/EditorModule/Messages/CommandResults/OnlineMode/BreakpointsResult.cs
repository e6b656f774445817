// Stand-in for the host IDE's command results: the answers a plug-in sends on a command's return channel.
using System.Collections.Immutable;
using EditorModule.Messages.OnlineMode.Values;

namespace EditorModule.Messages.CommandResults.OnlineMode;

/// <summary>Answer to RequestBreakpointsCommand: the breakpoints set in the editors.</summary>
public sealed record BreakpointsResult(ImmutableArray<BreakpointLocation> Breakpoints);
