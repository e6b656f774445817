/*
 * Holds at most one close-view callback: Register replaces any earlier one and returns a handle
 * whose disposal clears it, and Execute does nothing while none is set.
 */
using AgentModel;
using AgentModel.Contract;
using System;

namespace StEditor.Infrastructure.Adapters
{
    public sealed class CloseViewRequest()
    {
        private Action? _closeView;

        internal IDisposable Register(Action closeView)
        {
            _closeView = closeView;
            return Disposable.Create(() => _closeView = null);
        }
        
        internal void Execute()
        {
            _closeView?.Invoke();
        }
    }
}
