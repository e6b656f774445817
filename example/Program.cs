// Starts the example host: `dotnet run --project example -- <project folder>`.
using Avalonia;

namespace StEditor.Example;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
        => AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
}
