/*
 * Answers a reset command for the global variable list plugin by sending a success result straight
 * back on the command's return channel; no other command is registered.
 */
using System;
using System.Threading.Tasks;
using AgentModel;
using EditorModule.MessageSystem;
using EditorModule.Messages.Commands;
using StEditor.Application;
using UniformResourceName;

namespace StEditor.Infrastructure.Adapters;

internal sealed class GlobalVariableListMessageAdapter : MessageConsumer
{
    public override Urn PluginUrn { get; } = Urn.FromNss(Constants.GlobalVariableListPluginName);
    
    public GlobalVariableListMessageAdapter(Func<Exception, Task> handleError) : base(handleError)
    {
        RegisterCommandHandler<ResetCommand>(Handle);
    }

    private Task Handle(ResetCommand c)
    {
        return c.Header.ReturnChannel.Send(SuccessfulResult.Instance).AsTask();
    }
}
