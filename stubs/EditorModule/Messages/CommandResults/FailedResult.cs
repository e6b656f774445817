// Stand-in for the host IDE's command results: the answers a plug-in sends on a command's return channel.

namespace EditorModule.Messages.CommandResults;

/// <summary>The command could not be done for a reason the user should read (not a system error).</summary>
public sealed record FailedResult(string Message);
