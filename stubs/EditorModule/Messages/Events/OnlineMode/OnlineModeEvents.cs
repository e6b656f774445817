// Stand-in for the host IDE's events between the host and an editor plug-in.
using UniformResourceName;

namespace EditorModule.Messages.Events.OnlineMode;

public sealed class VariableReadyToWriteToDeviceEvent
{
    public Guid VariableUId { get; init; }
    public Guid ComponentUId { get; init; }
}

public sealed class VariableWrittenEvent
{
    public Guid VariableUId { get; init; }
    public Guid ComponentUId { get; init; }
}

public sealed class VariableValueParsingFailedEvent
{
    public Guid VariableUId { get; init; }
    public Guid ComponentUId { get; init; }
    public string ErrorMessage { get; init; }
}

/// <summary>The user prepared (or forced) a new value for a variable of the device.</summary>
public sealed class VariableValueChangedEvent
{
    public Urn SenderPluginUrn { get; init; }
    public Guid VariableUId { get; init; }
    public string NewValue { get; init; }
    public bool IsForced { get; init; }
    public bool IsWriteImmediately { get; init; }
}
