// Stand-in for the language-server proxy's diagnostics answer.
namespace LanguageServerProxy.Messages.Responses.Diagnostics;

public sealed record DiagnosticResponse(IEnumerable<DiagnosticMessage> DiagnosticMessages);

public sealed record DiagnosticMessage(DocumentRange Range, DiagnosticMessageSeverity Severity, string Message);

public enum DiagnosticMessageSeverity
{
    Error,
    Warning,
    Information,
    Hint
}
