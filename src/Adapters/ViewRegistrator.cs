/*
 * Lets a view register the single action that shows some input at a screen position, and ties that
 * registration to a control being in the visual tree.
 */
using AgentModel.Contract;
using Avalonia.Controls;

namespace StEditor.Infrastructure.Adapters;

public sealed class ViewRegistrator<TInput>
{
    private Action<TInput, int, int>? _action;

    /// <summary>
    /// Only one action may be registered at a time; a second Register before the first is disposed
    /// throws InvalidOperationException.
    /// </summary>
    public IDisposable Register(Action<TInput, int, int> showAction)
    {
        if (_action is not null)
        {
            throw new InvalidOperationException();
        }

        _action = showAction;
        return AgentModel.Disposable.Create(() => _action = null);
    }

    /// <summary>
    /// Does nothing while no view is registered.
    /// </summary>
    public void Show(TInput input,
                     int positionX,
                     int positionY)
        => _action?.Invoke(input, positionX, positionY);
}

public static class ViewRegistratorExtensions
{
    public static void WhenOpened(this UserControl control, Func<IDisposable> registration)
    {
        IDisposable? disposable = null;
        // Attaching again without a detach in between throws; detaching disposes the registration
        // so a later attach can register anew.
        control.AttachedToVisualTree += (_, _) =>
                                        {
                                            if (disposable is not null)
                                            {
                                                throw new InvalidOperationException();
                                            }

                                            disposable = registration();
                                        };
        control.DetachedFromVisualTree += (_, _) =>
                                          {
                                              disposable?.Dispose();
                                              disposable = null;
                                          };
    }
}
