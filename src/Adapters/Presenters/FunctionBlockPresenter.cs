/*
 * The editor tab of a function block: a StEditorPresenter under the function block plug-in's Urn.
 */
using AgentModel.Contract;
using EditorModule.MessageSystem;
using FunctionalProgramming;
using LanguageServerProxy.Messages;
using StEditor.Application;
using StEditor.Application.ApplicationLayer;
using StEditor.Application.ApplicationLayer.Debug;
using StEditor.Application.Messages;
using StEditor.Infrastructure.Adapters.Lsp;
using UniformResourceName;

namespace StEditor.Infrastructure.Adapters.Presenters;

/// <summary>
/// Adds no members of its own. It fixes the Urn argument, built with Urn.FromNss from
/// Constants.FunctionBlockPluginName, and forwards every other parameter to StEditorPresenter by
/// name, in the base's order. The constructor's order differs from the base's: here eventHandler
/// comes after the underline renderer factory, and the breakpoint services follow it. Callers must
/// therefore follow this list, not the base's. Several parameters share a type: fileName,
/// sourceCode, componentType and functionBlockName are strings, tokenTypes and tokenModifiers are
/// FList&lt;string&gt;, and updateDiagnosticService and componentValidationThrottle are IAgent.
/// Swapping two of them still compiles.
/// </summary>
internal sealed class FunctionBlockPresenter(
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
    FList<string> tokenModifiers,
    ICodeHighlightBrushesSelector stCodeHighlightBrushesSelector,
    IAutoCompletionWindow autoCompletionWindow,
    string componentType,
    string functionBlockName,
    Error? functionBlockError,
    bool isOnlineModeEnabled,
    IParseSourceCodeService parseSourceCodeService,
    IChangeOnlineVariableService updateOnlineVariableService,
    IAgent updateDiagnosticService,
    IAgent componentValidationThrottle,
    IDiagnosticUnderlineBackgroundRendererFactory diagnosticUnderlineBackgroundRendererFactory,
    IEventHandler eventHandler,
    IAddNewBreakpointServiceFactory addNewBreakpointServiceFactory,
    IUpdateComponentBreakpointsService updateBreakpointCollectionService,
    IRemoveBreakpointServiceFactory removeBreakpointServiceFactory,
    Option<int> sessionId,
    IVerifyOnlineVariableService verifyOnlineVariableService)
    : StEditorPresenter(componentUId, errorHandler, logAgent, variableEditorPresenter, presenterManager, taskDelayService,
                        lspDispatcher, fileName, sourceCode, tokenTypes, tokenModifiers, stCodeHighlightBrushesSelector,
                        autoCompletionWindow, componentType, functionBlockName, functionBlockError, isOnlineModeEnabled,
                        Urn.FromNss(Constants.FunctionBlockPluginName), parseSourceCodeService, addNewBreakpointServiceFactory,
                        updateBreakpointCollectionService, removeBreakpointServiceFactory, updateDiagnosticService,
                        componentValidationThrottle, diagnosticUnderlineBackgroundRendererFactory, sessionId, eventHandler,
                        updateOnlineVariableService, verifyOnlineVariableService);
