/*
 * The editor tab of a program: a StEditorPresenter under the program plug-in's Urn.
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
/// Adds no members. The only value it supplies itself is the Urn,
/// Urn.FromNss(Constants.ProgramPluginName); every other parameter goes to StEditorPresenter by
/// name, in the base's order. Here eventHandler follows isOnlineModeEnabled, ahead of
/// parseSourceCodeService, and the breakpoint factories come after the underline renderer factory.
/// Neither FunctionBlockPresenter nor FunctionPresenter uses this order. Arguments of one type can
/// be swapped without a compile error: the four strings, the two FList&lt;string&gt;, and the
/// IAgent pair updateDiagnosticService and componentValidationThrottle. Positional callers must
/// match this list exactly.
/// </summary>
internal sealed class ProgramPresenter(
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
    string programName,
    Error? programError,
    bool isOnlineModeEnabled,
    IEventHandler eventHandler,
    IParseSourceCodeService parseSourceCodeService,
    IChangeOnlineVariableService updateOnlineVariableService,
    IAgent updateDiagnosticService,
    IAgent componentValidationThrottle,
    IDiagnosticUnderlineBackgroundRendererFactory diagnosticUnderlineBackgroundRendererFactory,
    IAddNewBreakpointServiceFactory addNewBreakpointServiceFactory,
    IUpdateComponentBreakpointsService updateBreakpointCollectionService,
    IRemoveBreakpointServiceFactory removeBreakpointServiceFactory,
    Option<int> sessionId,
    IVerifyOnlineVariableService verifyOnlineVariableService)
    : StEditorPresenter(componentUId, errorHandler, logAgent, variableEditorPresenter, presenterManager, taskDelayService,
                        lspDispatcher, fileName, sourceCode, tokenTypes, tokenModifiers, stCodeHighlightBrushesSelector,
                        autoCompletionWindow, componentType, programName, programError, isOnlineModeEnabled,
                        Urn.FromNss(Constants.ProgramPluginName), parseSourceCodeService, addNewBreakpointServiceFactory,
                        updateBreakpointCollectionService, removeBreakpointServiceFactory, updateDiagnosticService,
                        componentValidationThrottle, diagnosticUnderlineBackgroundRendererFactory, sessionId, eventHandler,
                        updateOnlineVariableService, verifyOnlineVariableService);
