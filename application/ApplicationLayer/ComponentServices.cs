// Application layer of the ST editor plug-in: the services and orchestrator
// factories behind the host's component commands (create, open, save, build, verify, rename, ...).
// Each service answers on the command's return channel.
using AgentModel.Implementations.Saga;
using EditorModule.MessageSystem;

namespace StEditor.Application.ApplicationLayer;

/// <summary>
/// Answers by returning an OpenDocumentResult rather than sending on a channel.
/// </summary>
public interface IOpenComponentInEditorService
{
    OpenDocumentResult ShowProgramBy(Guid componentUId);
    OpenDocumentResult ShowFunctionBy(Guid componentUId);
    OpenDocumentResult ShowFunctionBlockBy(Guid componentUId);
}

/// <summary>
/// Add and Save take the whole CommandHeader; their implementations answer on header.ReturnChannel.
/// </summary>
public interface IAddNewComponentService
{
    Task CreateNewProgram(string componentName, Guid componentUId, string path, CommandHeader header);
    Task CreateNewFunction(string componentName, Guid componentUId, string path, CommandHeader header);
    Task CreateNewFunctionBlock(string componentName, Guid componentUId, string path, CommandHeader header);
}

public interface ISaveComponentService
{
    Task SaveProgramBy(Guid componentUId, CommandHeader header);
    Task SaveFunctionBy(Guid componentUId, CommandHeader header);
    Task SaveFunctionBlockBy(Guid componentUId, CommandHeader header);
}

/// <summary>
/// Remove, reset, build and change-file-name take the return channel directly.
/// </summary>
public interface IRemoveComponentService
{
    Task RemoveProgramBy(Guid componentUId, ReturnChannel returnChannel);
    Task RemoveFunctionBy(Guid componentUId, ReturnChannel returnChannel);
    Task RemoveFunctionBlockBy(Guid componentUId, ReturnChannel returnChannel);
}

public interface IResetAllService
{
    Task ResetAll(ReturnChannel returnChannel);
    Task ResetFunctionRepository(ReturnChannel returnChannel);
    Task ResetFunctionBlockRepository(ReturnChannel returnChannel);
}

public interface IBuildComponentService
{
    Task BuildProgramBy(Guid componentUId, ReturnChannel returnChannel);
    Task BuildFunctionBy(Guid componentUId, ReturnChannel returnChannel);
    Task BuildFunctionBlockBy(Guid componentUId, ReturnChannel returnChannel);
}

public interface IChangeFileNameService
{
    Task ChangeProgramFileNameByName(Guid componentUId, ReturnChannel returnChannel);
    Task ChangeFunctionFileNameByName(Guid componentUId, ReturnChannel returnChannel);
    Task ChangeFunctionBlockFileNameByName(Guid componentUId, ReturnChannel returnChannel);
}

/// <summary>
/// The orchestrator factories only build sagas; the caller starts them. The context's return
/// channel gets the answer, and its CompletionHeader is confirmed whether the saga succeeds or
/// fails.
/// </summary>
public interface IRenameComponentOrchestratorFactory
{
    IOrchestrator CreateForProgram(RenameComponentContext context);
    IOrchestrator CreateForFunction(RenameComponentContext context);
    IOrchestrator CreateForFunctionBlock(RenameComponentContext context);
}

public interface IRollbackComponentOrchestratorFactory
{
    IOrchestrator CreateForProgram(RollbackComponentContext context);
    IOrchestrator CreateForFunction(RollbackComponentContext context);
    IOrchestrator CreateForFunctionBlock(RollbackComponentContext context);
}

public interface IOpenFromFileServiceOrchestratorFactory
{
    IOrchestrator CreateForProgram(OpenComponentContext context);
    IOrchestrator CreateForFunction(OpenComponentContext context);
    IOrchestrator CreateForFunctionBlock(OpenComponentContext context);
}

public interface IVerifyComponentOrchestratorFactory
{
    IOrchestrator CreateForProgram(VerifyComponentContext context);
    IOrchestrator CreateForFunction(VerifyComponentContext context);
    IOrchestrator CreateForFunctionBlock(VerifyComponentContext context);
}

/// <summary>
/// RenameComponentOrchestratorFactory implements this too, so a sync runs the same saga as a
/// rename.
/// </summary>
public interface ISyncComponentNameOrchestratorFactory
{
    IOrchestrator CreateForProgram(SyncComponentNameContext context);
    IOrchestrator CreateForFunction(SyncComponentNameContext context);
    IOrchestrator CreateForFunctionBlock(SyncComponentNameContext context);
}

/// <summary>Runs when a project is created: token types are the highlighter's legend.</summary>
public interface IInitializeStEditorService
{
    Task Initialize(string fileName, IReadOnlyList<string> tokenTypes);
}

/// <summary>Builds a component's whole source (one header line, then the declarations when given, then the editor text).</summary>
public interface IParseSourceCodeService
{
    /// <summary>
    /// ComponentDocuments.SourceOf passes null declarations, so its source is the header line
    /// followed by the component's body.
    /// </summary>
    string Format(string componentType, string name, string text, string? declarations);
}
