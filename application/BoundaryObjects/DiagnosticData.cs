// Application layer of the ST editor plug-in: one diagnostic of a document,
// zero-based positions as the language server gives them.
namespace StEditor.Application.BoundaryObjects;

/// <summary>Order matters: diagnostics are sorted by this value, most severe first.</summary>
public enum Severity
{
    Error,
    Warning,
    Information,
    Hint
}

public sealed record DiagnosticData(
    uint StartLine,
    uint StartCharacter,
    uint EndLine,
    uint EndCharacter,
    Severity EditorDiagnosticSeverity,
    string Message);
