// Application layer of the ST editor plug-in: the print messages' namespace,
// imported by the infrastructure but holding nothing it uses yet.
namespace StEditor.Application.Messages.Print;

public static class PrintMessages
{
}
