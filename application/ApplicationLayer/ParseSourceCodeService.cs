// Application layer of the ST editor plug-in: formats a component's source as the
// language server gets it: one header line `<TYPE> <Name>`, then the declarations (if given), then the text.
namespace StEditor.Application.ApplicationLayer;

public sealed class ParseSourceCodeService : IParseSourceCodeService
{
    public string Format(string componentType, string name, string text, string? declarations)
        => componentType + " " + name + Environment.NewLine + declarations + text;
}
