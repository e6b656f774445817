/*
 * Shows a force window beside a point the presenter requests, replacing any open one, and closes
 * it and ends the registration when the opened scope is disposed.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using StEditor.Infrastructure.Adapters.Behaviors;
using StEditor.Infrastructure.Adapters.Presenters;
using StEditor.Infrastructure.Adapters.ViewModels;
using Avalonia.Layout;
using StEditor.Infrastructure.Adapters;
using AgentModel;
using Avalonia;

namespace StEditor.Infrastructure.Details.Views;

public partial class OnlineVariablesView : UserControl
{
    private const int ShowOffset = 5;
    public OnlineVariablesView()
    {
        InitializeComponent();
        this.WhenOpened(() =>
        {
            // Other data contexts get no registration.
            if(this.DataContext is not OnlineVariablesPresenter presenter)
                return Disposable.Empty;
            Window? forceWindow = null;
            var registration = presenter.ForceWindowRegistrator.Register(
                (p, x, y) =>
                {
                    forceWindow?.Close();
                    forceWindow = ShowForceView(p, x, y);
                });
            return Disposable.Create(() =>
            {
                forceWindow?.Close();
                registration.Dispose();
            });
        });
    }

    private Window ShowForceView(ForceWindowPresenter presenter, int positionX, int positionY)
    {
        var window = new ForceWindowView() { DataContext = presenter };
        // Width is device-independent, so it is scaled: width 300 at scaling 1.5 gives (300+5)*1.5
        // = 457.5, truncated to 457, so the window sits 457 pixels left of x and 5 pixels below y.
        window.Position = new PixelPoint(positionX - (int)((window.Width + ShowOffset) * window.RenderScaling), positionY + ShowOffset);
        // Lets the presenter's close command shut this window.
        presenter.CloseViewCommand.Register(() => window.Close());
        window.Show();
        return window;
    }
}
