/*
 * Position span and severity of one diagnostic, without message text.
 */
namespace StEditor.Infrastructure.Adapters.ViewModels;

internal readonly record struct DiagnosticRangeViewModel(
    uint StartLine,
    uint StartCharacter,
    uint EndLine,
    uint EndCharacter,
    MessageSeverity Severity);
