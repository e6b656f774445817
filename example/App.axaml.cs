/*
 * Starts the example host: after the XAML loads, a desktop lifetime gets a main window on the
 * project folder named by the first argument, or SampleProject beside the executable.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace StEditor.Example;

public partial class App : Avalonia.Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // A relative argument is resolved against the current directory.
            var folder = desktop.Args is [var path, ..] ? path : Path.Combine(AppContext.BaseDirectory, "SampleProject");
            desktop.MainWindow = new MainWindow(Path.GetFullPath(folder));
        }

        base.OnFrameworkInitializationCompleted();
    }
}
