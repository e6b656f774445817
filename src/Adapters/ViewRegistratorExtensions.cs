namespace StEditor.Infrastructure.Adapters;

using Avalonia.Controls;
using AgentModel;

/// <summary>
/// Чтобы зарегистрировать метод, размещенный в ViewModel, в котором
/// ничего не известно о представлении. Нужно открыть View с помощью Navigator.
/// После link.OpenAsync. ViewRegistrator получит возможно показать self.OnShow привязанное к View.
/// </summary>
public sealed class ViewRegistrator<TInput>
{
    private Action<TInput, int, int>? _action;

    /// <summary>
    /// Only one action may be registered at a time; a second call before disposing throws.
    /// </summary>
    public IDisposable Register(Action<TInput, int, int> showAction)
    {
        if (_action is not null)
            throw new InvalidOperationException();

        _action = showAction;

        // Disposing clears the action, after which Show does nothing.
        return Disposable.Create(() => _action = null);
    }

    public void Show(TInput input, int positionX, int positionY)
    {
        _action?.Invoke(input, positionX, positionY);
    }
}

public static class ViewRegistratorExtensions
{
    /// <summary>
    /// Registers while the control is in the visual tree and disposes the registration when it
    /// leaves, so it follows the control's attachment.
    /// </summary>
    public static void WhenOpened(this UserControl control, Func<IDisposable> registration)
    {
        IDisposable? disposable = null;

        control.AttachedToVisualTree += (sender, e) =>
        {
            if (disposable is not null)
            {
                // A second attach without a detach in between throws.
                throw new InvalidOperationException();
            }

            disposable = registration();
        };

        control.DetachedFromVisualTree += (sender, e) =>
        {
            disposable?.Dispose();
            disposable = null;
        };
    }
}
