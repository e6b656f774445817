// Application layer of the ST editor plug-in: raised when a command names a
// component the project does not hold.
namespace StEditor.Application.BoundaryObjects.Exceptions;

public sealed class ComponentNotFoundException(Guid componentUId)
    : Exception($"Component {componentUId} was not found.")
{
    public Guid ComponentUId { get; } = componentUId;
}
