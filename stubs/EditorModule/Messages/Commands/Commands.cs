// Stand-in for the host IDE's commands to an editor plug-in (each answers on its Header.ReturnChannel).
using EditorModule.MessageSystem;

namespace EditorModule.Messages.Commands;

public sealed class ResetCommand : ReturnAddressCommand;

public sealed class RenameComponentCommand : ReturnAddressCommand
{
    public Guid ComponentUId { get; init; }
    public string NewName { get; init; }
}

public sealed class RemoveComponentCommand : ReturnAddressCommand
{
    public Guid ComponentUId { get; init; }
    public Guid ParentComponentUId { get; init; }
}

public sealed class RollbackComponentChangesCommand : ReturnAddressCommand
{
    public Guid ComponentUId { get; init; }
}

public sealed class OpenComponentFromFileCommand : ReturnAddressCommand
{
    public Guid ComponentUId { get; init; }
    public string[] FileNames { get; init; }
}

public sealed class SaveComponentCommand : ReturnAddressCommand
{
    public Guid ComponentUId { get; init; }
}

public sealed class CreateComponentCommand : ReturnAddressCommand
{
    public string ComponentName { get; init; }
    public Guid ComponentUId { get; init; }
    public string ComponentPath { get; init; }
}

public sealed class BuildComponentCommand : ReturnAddressCommand
{
    public Guid ComponentUId { get; init; }
}

public sealed class VerifyComponentCommand : ReturnAddressCommand
{
    public Guid ComponentUId { get; init; }
}

public sealed class SyncComponentNameCommand : ReturnAddressCommand
{
    public Guid ComponentUId { get; init; }
    public string NewName { get; init; }
}

public sealed class ChangeFileNameByComponentCommand : ReturnAddressCommand
{
    public Guid ComponentUId { get; init; }
}
