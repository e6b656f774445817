/*
 * Maps variable scopes and properties to the structured-text keywords written into declarations,
 * such as In to VAR_INPUT.
 */
using StEditor.Application.Domain.ProgramCode;

namespace StEditor.Infrastructure.Adapters;

/// <summary>
/// Converts back and forth between primitive computing return types
/// and domain types of the variable.
/// </summary>
internal static class VariableConverter
{
    /// <summary>
    /// Global yields VAR_STAT; a value outside the six cases throws NotSupportedException.
    /// </summary>
    public static string ConvertFrom(VariableScopeEnum value)
        => value switch
        {
            VariableScopeEnum.Internal => "VAR",
            VariableScopeEnum.In => "VAR_INPUT",
            VariableScopeEnum.Out => "VAR_OUTPUT",
            VariableScopeEnum.InOut => "VAR_IN_OUT",
            VariableScopeEnum.Temp => "VAR_TEMP",
            VariableScopeEnum.Global => "VAR_STAT",
            _ => throw new NotSupportedException()
        };

    /// <summary>
    /// None yields the literal text NONE; a value outside the four cases throws
    /// NotSupportedException.
    /// </summary>
    public static string ConvertFrom(VariablePropertyEnum value)
        => value switch
        {
            VariablePropertyEnum.None => "NONE",
            VariablePropertyEnum.Constant => "CONSTANT",
            VariablePropertyEnum.Retain => "RETAIN",
            VariablePropertyEnum.Persistant => "PERSISTANT",
            _ => throw new NotSupportedException()
        };
}
