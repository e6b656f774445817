// Application layer of the ST editor plug-in: answers of the online-variable
// proxy to a tab about a variable's prepared (forced or written) value.
namespace StEditor.Application.Messages.OnlineVariablesMessage;

public sealed record ApplyVariablePreparedValue(Guid VariableUId);

public sealed record ResetVariablePreparedValue(Guid VariableUId);

public sealed record ShowPreparedValueError(string ErrorMessage)
{
    public static ShowPreparedValueError WithError(string errorMessage) => new(errorMessage);
}
