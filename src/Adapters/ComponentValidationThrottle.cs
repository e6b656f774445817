/*
 * Merges two kinds of component error, error diagnostics and name intersection events, into one
 * valid or invalid state per component. It forwards an event only when that combined state flips.
 * A component has a dictionary entry exactly while it has at least one error kind. So the first
 * kind added sends ComponentErrorDetectedEvent, and removing the last kind sends
 * ComponentErrorFixedEvent. Every handler registered in the constructor feeds the two Send
 * helpers, while Reset drops all tracked state without sending anything.
 */
using StEditor.Application.BoundaryObjects;
using StEditor.Application.Messages;
using AgentModel;
using AgentModel.Contract;
using EditorModule.MessageSystem;
using EditorModule.Messages.Events;
using UniformResourceName;
using FunctionalProgramming;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace StEditor.Infrastructure.Adapters
{
    public sealed class ComponentValidationThrottle : BaseAgent
    {
        private enum ComponentErrorKind
        {
            DiagnosticError,
            NameIntersectionError
        }

        /// <summary>
        /// Maps a component id to the error kinds it has now; an entry never holds an empty set,
        /// because removing the last kind also removes the key.
        /// </summary>
        private readonly Dictionary<Guid, HashSet<ComponentErrorKind>> _componentErrors = [];
        private readonly IEventHandler _eventHandler;

        public ComponentValidationThrottle(IAgent<Exception> errorHandler,
                                           IAgent<LogMessage> logAgent,
                                           IEventHandler eventHandler)
                : base(errorHandler, logAgent)
        {
            _eventHandler = eventHandler;

            RegisterHandler<RequestDiagnosticResult>(Handle);
            RegisterHandler<ComponentErrorDetectedEvent>(Handle);
            RegisterHandler<ComponentErrorFixedEvent>(Handle);
            RegisterHandler<ResetComponentValidationThrottle>(Reset);
        }

        private Task Handle(RequestDiagnosticResult message)
        {
            // Any diagnostic with Error severity counts as a diagnostic error; a result without
            // errors, including an empty list, takes the fixed path.
            if (message.Diagnostics.Any(d => d.EditorDiagnosticSeverity == Severity.Error))
            {
                return SendDetectedIfExternalStateChanged(ComponentErrorKind.DiagnosticError,
                                                          message.SenderPluginUrn,
                                                          message.ComponentUId);
            }

            return SendFixedIfExternalStateChanged(ComponentErrorKind.DiagnosticError,
                                                   message.SenderPluginUrn,
                                                   message.ComponentUId);
        }

        private Task Handle(ComponentErrorDetectedEvent message)
        {
            // Incoming ComponentErrorDetectedEvent and ComponentErrorFixedEvent are booked as the
            // name intersection kind and sent on only when the combined state changes.
            return SendDetectedIfExternalStateChanged(ComponentErrorKind.NameIntersectionError,
                                                      message.SenderPluginUrn,
                                                      message.ComponentUId);
        }

        private Task Handle(ComponentErrorFixedEvent message)
        {
            return SendFixedIfExternalStateChanged(ComponentErrorKind.NameIntersectionError,
                                                   message.SenderPluginUrn,
                                                   message.ComponentUId);
        }

        private Task Reset(ResetComponentValidationThrottle message)
        {
            // Clears every tracked error without sending fixed events, then runs the message's
            // OnReset callback if it carries one.
            return Task.CompletedTask.Then(() => _componentErrors.Clear())
                       .Then(() => message.OnReset.Tap(onReset => onReset()));
        }

        private Task SendDetectedIfExternalStateChanged(ComponentErrorKind errorKind,
                                                        Urn senderPluginUrn,
                                                        Guid componentUId)
        {
            if (!AddErrorAndCheckComponentBecameInvalid(errorKind, componentUId))
            {
                return Task.CompletedTask;
            }

            return _eventHandler.Send(CreateComponentErrorDetectedEvent(senderPluginUrn, componentUId));
        }

        private Task SendFixedIfExternalStateChanged(ComponentErrorKind errorKind, Urn senderPluginUrn, Guid componentUId)
        {
            if (!RemoveErrorAndCheckComponentBecameValid(errorKind, componentUId))
            {
                return Task.CompletedTask;
            }

            return _eventHandler.Send(CreateComponentErrorFixedEvent(senderPluginUrn, componentUId));
        }

        private static ComponentErrorDetectedEvent CreateComponentErrorDetectedEvent(Urn senderPluginUrn, Guid componentUId)
        {
            return new ComponentErrorDetectedEvent { SenderPluginUrn = senderPluginUrn, ComponentUId = componentUId};
        }

        private static ComponentErrorFixedEvent CreateComponentErrorFixedEvent(Urn senderPluginUrn, Guid componentUId)
        {
            return new ComponentErrorFixedEvent { SenderPluginUrn = senderPluginUrn, ComponentUId = componentUId};
        }

        private bool AddErrorAndCheckComponentBecameInvalid(ComponentErrorKind errorKind, Guid componentUId)
        {
            // Read before any set is created: the result is true only when the component had no
            // entry, so a second kind, or the same kind again, sends nothing.
            var componentWasInvalid = _componentErrors.ContainsKey(componentUId);

            if (!_componentErrors.TryGetValue(componentUId, out var hashSet))
            {
                hashSet = [];
                _componentErrors[componentUId] = hashSet;
            }

            hashSet.Add(errorKind);

            return !componentWasInvalid;
        }

        private bool RemoveErrorAndCheckComponentBecameValid(ComponentErrorKind errorKind, Guid componentUId)
        {
            // A fix for an unknown component, or for a kind the component does not have, reports
            // no change.
            if (!_componentErrors.TryGetValue(componentUId, out var errorKinds))
            {
                return false;
            }

            if (!errorKinds.Remove(errorKind))
            {
                return false;
            }

            // Example: a diagnostic error then a name error send one detected event. Fixing the
            // diagnostic leaves one kind and sends nothing. Fixing the name empties the set,
            // removes the entry and sends the fixed event.
            if (errorKinds.Count > 0)
            {
                return false;
            }

            _componentErrors.Remove(componentUId);

            return true;
        }
    }
}
