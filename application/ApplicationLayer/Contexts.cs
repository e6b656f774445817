// Application layer of the ST editor plug-in: what the component
// orchestrators start from: the command's data, its return channel and the dispatcher's header.
using EditorModule.MessageSystem;

namespace StEditor.Application.ApplicationLayer;

public sealed record RenameComponentContext(Guid ComponentUId, string NewName, ReturnChannel ReturnChannel, CompletionHeader Header);

public sealed record RollbackComponentContext(Guid ComponentUId, ReturnChannel ReturnChannel, CompletionHeader Header);

public sealed record OpenComponentContext(Guid ComponentUId, IReadOnlyList<string> FileNames, ReturnChannel ReturnChannel, CompletionHeader Header);

public sealed record VerifyComponentContext(Guid ComponentUId, ReturnChannel ReturnChannel, CompletionHeader Header);

public sealed record SyncComponentNameContext(Guid ComponentUId, string NewName, ReturnChannel ReturnChannel, CompletionHeader Header);
