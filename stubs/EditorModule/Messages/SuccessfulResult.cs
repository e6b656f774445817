// Stand-in for the host IDE's command results: the answers a plug-in sends on a command's return channel.

namespace EditorModule.Messages;

public sealed class SuccessfulResult
{
    public static SuccessfulResult Instance { get; } = new();

    private SuccessfulResult() { }
}
