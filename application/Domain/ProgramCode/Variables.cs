// Application layer of the ST editor plug-in: the domain's variable scopes
// and properties, and a stored variable; GetInputValue gives the ST keyword the table shows.
namespace StEditor.Application.Domain.ProgramCode;

/// <summary>
/// The six scopes of a variable; GetInputValue maps each to its ST keyword, and ComponentRepository
/// builds its list of VAR block headers from every value here, so a file block is read only when
/// its first word is one of these keywords.
/// </summary>
public enum VariableScopeEnum
{
    Internal,
    In,
    Out,
    InOut,
    Temp,
    Global
}

/// <summary>
/// The four properties; None maps to "NONE", the value ComponentRepository stores when a VAR header
/// has no second word and leaves out again when it writes the header.
/// </summary>
public enum VariablePropertyEnum
{
    None,
    Constant,
    Retain,
    Persistant
}

/// <summary>
/// A stored variable in typed form: scope and property as enums rather than the keyword strings
/// VariableData carries.
/// </summary>
public sealed record VariableSnapshot(
    Guid UniqueId,
    string Name,
    VariableScopeEnum Scope,
    string TypeName,
    VariablePropertyEnum Property,
    string? DefaultValue,
    string Comment);

public static class VariableEnumExtensions
{
    /// <summary>
    /// Global gives VAR_STAT; any value outside the six named ones, such as an integer cast to the
    /// enum, throws NotSupportedException.
    /// </summary>
    public static string GetInputValue(this VariableScopeEnum scope) => scope switch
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
    /// Any value outside the four named ones throws NotSupportedException.
    /// </summary>
    public static string GetInputValue(this VariablePropertyEnum property) => property switch
    {
        VariablePropertyEnum.None => "NONE",
        VariablePropertyEnum.Constant => "CONSTANT",
        VariablePropertyEnum.Retain => "RETAIN",
        VariablePropertyEnum.Persistant => "PERSISTANT",
        _ => throw new NotSupportedException()
    };
}
