namespace StEditor.Infrastructure.Adapters.ViewModels;

/// <summary>
/// Represents a diagnostic viewmodel.
/// </summary>
/// <param name="StartLine">Start line position of the diagnostic.</param>
/// <param name="StartCharacter">Start character position of the diagnostic.</param>
/// <param name="EndLine">End line position of the diagnostic.</param>
/// <param name="EndCharacter">End character position of the diagnostic.</param>
/// <param name="EditorDiagnosticSeverity">Severity of the diagnostic type.</param>
/// <param name="Message">Message of the diagnostic.</param>
public record DiagnosticViewModel(uint StartLine,
                                  uint StartCharacter,
                                  uint EndLine,
                                  uint EndCharacter,
                                  MessageSeverity EditorDiagnosticSeverity,
                                  string Message);
