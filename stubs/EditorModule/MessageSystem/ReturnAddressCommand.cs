// Stand-in for the host IDE's message system: a command that carries the address its results go back to, and the error result.
namespace EditorModule.MessageSystem;

/// <summary>Delivers results to whoever created the command (e.g. a channel writer of the host).</summary>
public sealed class ReturnChannel(Func<object, ValueTask> deliver)
{
    public ValueTask Send(object result) => deliver(result);
}

public sealed record CommandHeader(ReturnChannel ReturnChannel);

public abstract class ReturnAddressCommand
{
    public required CommandHeader Header { get; init; }
}

public sealed record SystemErrorResult(Exception Exception);
