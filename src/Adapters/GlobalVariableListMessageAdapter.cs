/*
 * Handles only reset commands for global variable lists. It answers each one with the shared
 * success result on the command's return channel and does no other work; errors go to the callback
 * passed in.
 */
using EditorModule.Messages;
using EditorModule.Messages.Commands;
using EditorModule.MessageSystem;
using StEditor.Application;
using UniformResourceName;

namespace StEditor.Infrastructure.Adapters;

sealed class GlobalVariableListMessageAdapter : MessageConsumer
{
    public override Urn PluginUrn { get; } = Urn.FromNss(Constants.GlobalVariableListPluginName);

    public GlobalVariableListMessageAdapter(Func<Exception, Task> handleError) : base(handleError)
    {
        RegisterCommandHandler<ResetCommand>(Handle);
    }

    private Task Handle(ResetCommand c) => c.Header.ReturnChannel.Send(SuccessfulResult.Instance).AsTask();

}
