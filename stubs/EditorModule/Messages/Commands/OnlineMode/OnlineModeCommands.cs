// Stand-in for the host IDE's commands to an editor plug-in (each answers on its Header.ReturnChannel).
using System.Collections.Immutable;
using EditorModule.MessageSystem;
using EditorModule.Messages.OnlineMode.Values;

namespace EditorModule.Messages.Commands.OnlineMode;

public sealed class UpdateDebuggerLocationCommand : ReturnAddressCommand
{
    public Guid ComponentUId { get; init; }
    public SourceRange Range { get; init; }
}

public sealed class RemoveDebuggerMarkerCommand : ReturnAddressCommand
{
    public Guid ComponentUId { get; init; }
}

public sealed class RemoveOnlineVariablesCommand : ReturnAddressCommand
{
    public Guid ComponentUId { get; init; }
    public ImmutableArray<Guid> VariableUIds { get; init; }
}

public sealed class ShowDebuggerLocationCommand : ReturnAddressCommand;

public sealed class EnableOnlineModeCommand : ReturnAddressCommand
{
    public ImmutableArray<BreakpointLocation> PossibleBreakpoints { get; init; }
    public int SessionId { get; init; }
}

public sealed class DisableOnlineModeCommand : ReturnAddressCommand;

public sealed class RemoveAllBreakpointsCommand : ReturnAddressCommand;

public sealed class RequestBreakpointsCommand : ReturnAddressCommand;
