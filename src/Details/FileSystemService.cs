/*
 * Loads the plug-in's Avalonia resources (avares:// URIs) for the application layer.
 */
using Avalonia.Markup.Xaml;
using StEditor.Application;

namespace StEditor.Infrastructure.Details;

internal sealed class FileSystemService : IFileSystemService
{
    public object LoadAvaloniaResource(Uri uri) => AvaloniaXamlLoader.Load(uri);
}
