/*
 * Turns variable scope and property enum values into their upper-case keyword text. Any value
 * without a listed case throws NotSupportedException instead of producing text.
 */
namespace StEditor.Infrastructure.Adapters;

using Application.Domain.ProgramCode;

internal static class VariableConverter
{
    /// <summary>
    /// Maps each scope to its section keyword, for example InOut to VAR_IN_OUT and Static to
    /// VAR_STAT.
    /// </summary>
    public static string ConvertFrom(VariableScopeEnum value)
    {
        return value switch
        {
            VariableScopeEnum.Var => "VAR",
            VariableScopeEnum.VarInput => "VAR_INPUT",
            VariableScopeEnum.VarOutput => "VAR_OUTPUT",
            VariableScopeEnum.InOut => "VAR_IN_OUT",
            VariableScopeEnum.Temp => "VAR_TEMP",
            VariableScopeEnum.Static => "VAR_STAT",
            _ => throw new NotSupportedException()
        };
    }

    public static string ConvertFrom(VariablePropertyEnum value)
    {
        return value switch
        {
            VariablePropertyEnum.None => "NONE",
            VariablePropertyEnum.Constant => "CONSTANT",
            VariablePropertyEnum.Retain => "RETAIN",
            VariablePropertyEnum.Persistent => "PERSISTANT",
            _ => throw new NotSupportedException()
        };
    }
}
