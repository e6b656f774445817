/*
 * Keeps a state for each variable's prepared value in online mode and checks every request against
 * it. A prepared value change records the state and is published to the editor as a
 * VariableValueChangedEvent. Forwarded update, error and reset requests move the state on and
 * reply to the agent that forwarded them.
 */
using AgentModel;
using AgentModel.Contract;
using EditorModule.MessageSystem;
using EditorModule.Messages.Events.OnlineMode;
using FunctionalProgramming;
using StEditor.Application;
using StEditor.Application.Messages;
using static FunctionalProgramming.Prelude;
using OnlineVariablesMessage = StEditor.Application.Messages.OnlineVariablesMessage;

namespace StEditor.Infrastructure.Adapters;

public class OnlineVariableProxy : BaseAgent<IOnlineVariableProxyMessage>
{
    private readonly IEventHandler _eventHandler;
    private readonly Dictionary<Guid, VariableState> _variableStates = [];

    public OnlineVariableProxy(IAgent<Exception> errorHandler, IAgent<LogMessage> logAgent, IEventHandler eventHandler) : base(
        errorHandler, logAgent)
    {
        _eventHandler = eventHandler;

        // Only these three wrapped types are accepted, and any other forwarded message throws
        // NotSupportedException.
        RegisterHandler<ForwardMessage>(m =>
        {
            return m.Message switch
            {
                ResetPreparedValue rpv => Handle(rpv, m.Sender),
                UpdatePreparedValue upv => Handle(upv, m.Sender),
                UpdatePreparedValueError upve => Handle(upve, m.Sender),
                _ => throw new NotSupportedException()
            };
        });

        RegisterHandler<VariablePreparedValueChanged>(Handle);
    }

    private Task Handle(VariablePreparedValueChanged c) =>
        Some()
            .Tap(_ => SetState(c.VariableUId, c.IsWriteImmediately ? VariableState.ValueChangedAndWriteImmediately : VariableState.ValueChanged))
            .Map(_ => _eventHandler.Send(
                new VariableValueChangedEvent()
                {
                    SenderPluginUrn = UniformResourceName.Urn.FromNss(Constants.ProgramPluginName),
                    IsForced = c.IsForced,
                    IsWriteImmediately = c.IsWriteImmediately,
                    NewValue = c.NewValue,
                    VariableUId = c.VariableUId,
                }))
            .Unwrap();

    /// <summary>
    /// Allowed only from ValueChanged. An unknown id reads as None and, like any other state,
    /// throws InvalidOperationException. On success the value becomes ReadyToWrite and the sender
    /// is told to apply it.
    /// </summary>
    private Task Handle(UpdatePreparedValue c, IAgent sender) =>
        Some(GetState(c.VariableUId))
            .Where(state => state == VariableState.ValueChanged)
            .IfNone(() => throw new InvalidOperationException())
            .Tap(_ => SetState(c.VariableUId, VariableState.ReadyToWrite))
            .Tap(_ => sender.Send(new OnlineVariablesMessage.ApplyVariablePreparedValue(c.VariableUId)))
            .Ignore();

    private Task Handle(UpdatePreparedValueError c, IAgent sender) =>
        Some(GetState(c.VariableUId))
            .Where(state => state is VariableState.ValueChanged or VariableState.ValueChangedAndWriteImmediately)
            .IfNone(() => throw new InvalidOperationException())
            .Tap(_ => SetState(c.VariableUId, VariableState.None))
            .Tap(_ => sender.Send(OnlineVariablesMessage.ShowPreparedValueError.WithError(c.ErrorMessage)))
            .Ignore();

    /// <summary>
    /// Unlike update and error, a reset from any other state is ignored, with no exception, no
    /// state change and no reply, so a ValueChanged value stays as it is.
    /// </summary>
    private Task Handle(ResetPreparedValue c, IAgent sender) =>
        Some(GetState(c.VariableUId))
            .Where(state => state is VariableState.ReadyToWrite or VariableState.ValueChangedAndWriteImmediately)
            .Tap(_ => SetState(c.VariableUId, VariableState.None))
            .Tap(_ => sender.Send(new OnlineVariablesMessage.ResetVariablePreparedValue(c.VariableUId)))
            .Ignore();

    /// <summary>
    /// Unknown ids read as None. Entries are only ever overwritten, never removed.
    /// </summary>
    private VariableState GetState(Guid variableUId) => _variableStates.GetValueOrDefault(variableUId, VariableState.None); 
    private void SetState(Guid variableUId, VariableState state) => _variableStates[variableUId] = state;
}

internal enum VariableState
{
    None,
    ValueChanged,
    ValueChangedAndWriteImmediately,
    ReadyToWrite
}
