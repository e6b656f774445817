// Application layer of the ST editor plug-in: messages between the
// application services and the infrastructure agents (diagnostics, validation, online values,
// online mode) and the name error shown under a component's name.
using AgentModel.Contract;
using FunctionalProgramming;
using StEditor.Application.BoundaryObjects;
using UniformResourceName;

namespace StEditor.Application.Messages;

public sealed record Error(string ErrorHeader, string ErrorMessage);

/// <summary>Asks the diagnostics agent for a file's diagnostics; the answer goes to OnSuccess.</summary>
public sealed class RequestDiagnostics(
    string fileName,
    Func<FList<DiagnosticData>, Task> onSuccess,
    Func<Task> onFailure)
{
    public RequestDiagnostics(string fileName, Func<FList<DiagnosticData>, Task> onSuccess)
        : this(fileName, onSuccess, () => Task.CompletedTask)
    {
    }

    public string FileName { get; } = fileName;
    public Func<FList<DiagnosticData>, Task> OnSuccess { get; } = onSuccess;
    public Func<Task> OnFailure { get; } = onFailure;
}

public sealed record UpdateDiagnostics(FList<DiagnosticData> Diagnostics);

public sealed record RequestDiagnosticResult(Urn SenderPluginUrn, Guid ComponentUId, FList<DiagnosticData> Diagnostics);

public sealed record ResetComponentValidationThrottle(Option<Action> OnReset);

/// <summary>Marks the messages a tab relays to its online-variable proxy.</summary>
public interface IOnlineVariableProxyMessage;

/// <summary>An online-variable message wrapped with the agent that answers go back to.</summary>
public sealed record ForwardMessage(IAgent Sender, IOnlineVariableProxyMessage Message) : IOnlineVariableProxyMessage;

public sealed record VariablePreparedValueChanged(Guid VariableUId, string NewValue, bool IsForced, bool IsWriteImmediately)
    : IOnlineVariableProxyMessage;

public sealed record UpdatePreparedValue(Guid VariableUId) : IOnlineVariableProxyMessage;

public sealed record UpdatePreparedValueError(Guid VariableUId, string ErrorMessage) : IOnlineVariableProxyMessage;

public sealed record ResetPreparedValue(Guid VariableUId) : IOnlineVariableProxyMessage;

/// <summary>Switches one tab to online mode for the given session.</summary>
public sealed record EnableOnlineMode(int SessionId);

public sealed record DisableOnlineMode;

/// <summary>The language server's semantic token legend, handed to the presenter manager and every tab.</summary>
public sealed record LanguageServerInitialized(FList<string> TokenTypes, FList<string> TokenModifiers);
