// Stand-in for the host IDE's message system: where a plug-in publishes its events to the host.
namespace EditorModule.MessageSystem;

public interface IEventHandler
{
    Task Send(object @event);
}
