/*
 * Holds at most one close callback. Register replaces any earlier one, disposing any returned
 * handle clears whatever callback is current, and Execute does nothing when none is set.
 */
using System;
using AgentModel;

namespace StEditor.Infrastructure.Adapters
{
    public sealed class CloseViewRequest
    {
        private Action? _closeView;

        internal IDisposable Register(Action closeView)
        {
            _closeView = closeView;
            return Disposable.Create(() =>
            {
                _closeView = null;
            });
        }

        internal void Execute()
        {
            _closeView?.Invoke();
        }
    }
}
