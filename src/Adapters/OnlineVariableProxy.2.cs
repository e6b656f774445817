/*
 * Tracks, per variable id, where a prepared online value is in its write cycle, and sends the
 * matching instruction back to the agent that forwarded the request. A
 * VariablePreparedValueChanged message records the new state and publishes a value-changed event
 * with the program plugin as sender. Forwarded update, error and reset messages then advance the
 * state. An update or error in the wrong state throws, while a reset in the wrong state is
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AgentModel;
using AgentModel.Contract;
using EditorModule.MessageSystem;
using EditorModule.Messages.Events.OnlineMode;
using FunctionalProgramming;
using StEditor.Application;
using StEditor.Application.Messages;
using Urn = UniformResourceName.Urn;

namespace StEditor.Infrastructure.Adapters;

public class OnlineVariableProxy : BaseAgent<IOnlineVariableProxyMessage>
{
    private readonly IEventHandler _eventHandler;
    private readonly Dictionary<Guid, VariableState> _variableStates = [];

    public OnlineVariableProxy(IAgent<Exception> errorHandler, IAgent<LogMessage> logAgent, IEventHandler eventHandler) : base(errorHandler, logAgent)
    {
        _eventHandler = eventHandler;
        // Only these three inner message types are accepted; any other forwarded payload throws
        // NotSupportedException.
        RegisterHandler<ForwardMessage>(m => m.Message switch
        {
            ResetPreparedValue resetMessage => Handle(resetMessage, m.Sender),
            UpdatePreparedValue updateMessage => Handle(updateMessage, m.Sender),
            UpdatePreparedValueError updateErrorMessage => Handle(updateErrorMessage, m.Sender),
            _ => throw new NotSupportedException()
        });
        RegisterHandler<VariablePreparedValueChanged>(Handle);
    }

    private Task Handle(VariablePreparedValueChanged c)
    {
        return Prelude.Some()
            .Tap(_ => SetState(c.VariableUId, c.IsWriteImmediately? VariableState.WriteImmediately : VariableState.ValueChanged))
            .Map(_ => _eventHandler.Send(new VariableValueChangedEvent
            {
                SenderPluginUrn = Urn.FromNss(Constants.ProgramPluginName), IsForced = c.IsForced, IsWriteImmediately = c.IsWriteImmediately, NewValue = c.NewValue, VariableUId = c.VariableUId
            }))
            .Unwrap();
    }

    private Task Handle(UpdatePreparedValue c, IAgent sender)
    {
        // Only a value in ValueChanged can be applied. A write-immediately value, or one already
        // ReadyToWrite, throws InvalidOperationException, and nothing is sent.
        return Prelude.Some(GetState(c.VariableUId))
            .Where(state => state == VariableState.ValueChanged)
            .IfNone(() => throw new InvalidOperationException())
            .Tap(_ => SetState(c.VariableUId, VariableState.ReadyToWrite))
            .Tap(_ => sender.Send(new OnlineVariablesMessage.ApplyVariablePreparedValue(c.VariableUId)))
            .Ignore();
    }

    private Task Handle(UpdatePreparedValueError c, IAgent sender)
    {
        // Errors are accepted for either kind of pending change. They clear the state to None and
        // pass the message back for display; a variable in any other state throws.
        return Prelude.Some(GetState(c.VariableUId))
            .Where(state => state is VariableState.ValueChanged or VariableState.WriteImmediately)
            .IfNone(() => throw new InvalidOperationException())
            .Tap(_ => SetState(c.VariableUId, VariableState.None))
            .Tap(_ => sender.Send(new OnlineVariablesMessage.ShowPreparedValueError(c.ErrorMessage)))
            .Ignore();
    }

    private Task Handle(ResetPreparedValue c, IAgent sender)
    {
        // Unlike the two handlers above, a reset in any other state is skipped instead of
        // throwing.
        return Prelude.Some(GetState(c.VariableUId))
            .Where(state => state is VariableState.WriteImmediately or VariableState.ReadyToWrite)
            .Tap(_ => SetState(c.VariableUId, VariableState.None))
            .Tap(_ => sender.Send(new OnlineVariablesMessage.ResetVariablePreparedValue(c.VariableUId)))
            .Ignore();
    }

    private VariableState GetState(Guid variableUId)
    {
        // Variables never seen report None, so their update or error messages are rejected.
        return _variableStates.GetValueOrDefault(variableUId, VariableState.None);
    }

    private void SetState(Guid variableUId, VariableState state)
    {
        _variableStates[variableUId] = state;
    }
}
