// Stand-in for the host IDE's events between the host and an editor plug-in.
using UniformResourceName;

namespace EditorModule.Messages.Events;

public sealed class ComponentErrorDetectedEvent
{
    public Urn SenderPluginUrn { get; init; }
    public Guid ComponentUId { get; init; }
}

public sealed class ComponentErrorFixedEvent
{
    public Urn SenderPluginUrn { get; init; }
    public Guid ComponentUId { get; init; }
}

public sealed class ProjectCreatedEvent
{
    public string FileName { get; init; }
}
