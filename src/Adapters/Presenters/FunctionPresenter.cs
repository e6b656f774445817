/*
 * The editor tab of a function: a StEditorPresenter under the function plug-in's Urn, with the
 * function's return type for the name header (FunctionViewModel).
 */
using AgentModel.Contract;
using Avalonia.Media;
using EditorModule.MessageSystem;
using FunctionalProgramming;
using LanguageServerProxy.Messages;
using StEditor.Application;
using StEditor.Application.ApplicationLayer;
using StEditor.Application.ApplicationLayer.Debug;
using StEditor.Application.Messages;
using StEditor.Infrastructure.Adapters.Lsp;
using StEditor.Infrastructure.Adapters.ViewModels;
using UniformResourceName;

namespace StEditor.Infrastructure.Adapters.Presenters;

/// <summary>
/// Forwards every parameter except returnType and returnTypeBrush to StEditorPresenter by name,
/// with Urn.FromNss(Constants.FunctionPluginName) as the fixed Urn. Those two go only into the
/// Function header. The parameter order is this class's own: returnTypeBrush sits between
/// tokenTypes and tokenModifiers, returnType comes after functionError, and the breakpoint services
/// come before updateDiagnosticService, unlike in FunctionBlockPresenter and ProgramPresenter. An
/// argument list cannot be reused between the three. Same-typed neighbours still compile when
/// swapped: the strings fileName, sourceCode, componentType, functionName and returnType, the two
/// FList&lt;string&gt;, and the two IAgent services.
/// </summary>
internal sealed class FunctionPresenter(
    Guid componentUId,
    IAgent<Exception> errorHandler,
    IAgent<LogMessage> logAgent,
    VariableEditorPresenter variableEditorPresenter,
    ISyncAgent presenterManager,
    ITaskDelayService taskDelayService,
    IAgent<ILanguageServerMessage> lspDispatcher,
    string fileName,
    string sourceCode,
    FList<string> tokenTypes,
    IBrush returnTypeBrush,
    FList<string> tokenModifiers,
    ICodeHighlightBrushesSelector stCodeHighlightBrushesSelector,
    IAutoCompletionWindow autoCompletionWindow,
    string componentType,
    string functionName,
    Error? functionError,
    string returnType,
    bool isOnlineModeEnabled,
    IParseSourceCodeService parseSourceCodeService,
    IChangeOnlineVariableService updateOnlineVariableService,
    IAddNewBreakpointServiceFactory addNewBreakpointServiceFactory,
    IUpdateComponentBreakpointsService updateBreakpointCollectionService,
    IRemoveBreakpointServiceFactory removeBreakpointServiceFactory,
    IAgent updateDiagnosticService,
    IAgent componentValidationThrottle,
    IDiagnosticUnderlineBackgroundRendererFactory diagnosticUnderlineBackgroundRendererFactory,
    IEventHandler eventHandler,
    Option<int> sessionId,
    IVerifyOnlineVariableService verifyOnlineVariableService)
    : StEditorPresenter(componentUId, errorHandler, logAgent, variableEditorPresenter, presenterManager, taskDelayService,
                        lspDispatcher, fileName, sourceCode, tokenTypes, tokenModifiers, stCodeHighlightBrushesSelector,
                        autoCompletionWindow, componentType, functionName, functionError, isOnlineModeEnabled,
                        Urn.FromNss(Constants.FunctionPluginName), parseSourceCodeService, addNewBreakpointServiceFactory,
                        updateBreakpointCollectionService, removeBreakpointServiceFactory, updateDiagnosticService,
                        componentValidationThrottle, diagnosticUnderlineBackgroundRendererFactory, sessionId, eventHandler,
                        updateOnlineVariableService, verifyOnlineVariableService)
{
    // Created once, when the presenter is constructed, from the same componentType, functionName
    // and functionError that the base gets, plus returnType and returnTypeBrush. The property is
    // get-only, so nothing in this class replaces it afterwards.
    public FunctionViewModel Function { get; } = new(componentType, functionName, returnType, returnTypeBrush, functionError);
}
