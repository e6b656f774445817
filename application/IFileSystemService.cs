// Application layer of the ST editor plug-in: access to files and Avalonia
// resources; the result of LoadAvaloniaResource is the loaded object (e.g. a ResourceDictionary).
namespace StEditor.Application;

public interface IFileSystemService
{
    object LoadAvaloniaResource(Uri uri);
}
