/*
 * Declares only contracts and enums, with no behaviour of its own; the types connect only where a
 * signature names another type, such as TextEditorPresenter in Show.
 */
using AgentModel.Implementations.Saga;
using StEditor.Application.BoundaryObjects;
using StEditor.Infrastructure.Details;
using Avalonia.Media;
using System.Collections;
using AgentModel.Contract;
using FunctionalProgramming;
using System.Collections.Immutable;
using EditorModule.Messages;
using AvaloniaEdit.Rendering;
using Avalonia.Media.Immutable;
using AvaloniaEdit.Document;
using AvaloniaEdit;
using AvaloniaEdit.Folding;
using System.Threading.Channels;
using AgentModel;
using StEditor.Infrastructure.Adapters.Presenters;
using AvaloniaEdit.CodeCompletion;

namespace StEditor.Infrastructure.Adapters
{
    public interface IInitializeTextDocumentServiceFactory
    {
        IOrchestrator Create(OpenedDocumentData context);
    }

    interface IDiagnosticRenderer
    {
        void UpdateDiagnostics(FList<DiagnosticData> diagnostics);
    }

    interface IDiagnosticUnderlineBackgroundRendererFactory
    {
        BaseRenderer Create();
    }

    namespace ViewModels
    {
        /// <summary>
        /// Error is the zero value, so default(MessageSeverity) is Error.
        /// </summary>
        public enum MessageSeverity { Error, Warning, Information, Hint }

        interface IModifiableObject
        {
            IEnumerable<object> GetEqualityAttributes();
            /// <summary>
            /// Every class inherits GetHashCode from object, so this member is satisfied without an
            /// explicit override.
            /// </summary>
            int GetHashCode();
        }
    }

    namespace Lsp
    {
        using IBrush = Avalonia.Media.IBrush;

        interface ICodeHighlightBrushesSelector
        {
            internal IEnumerable<string> GetTokenTypes();

            /// <summary>
            /// Internal members can be called only from within this assembly, and a call that omits
            /// tokenType passes null.
            /// </summary>
            internal IBrush GetOrDefault(string? tokenType = null);
        }
    }

    public interface ITaskDelayService
    {
        public Task Delay(int ms);
    }

    interface IAutoCompletionWindow
    {
        /// <summary>
        /// The parameter is typed as object, so the compiler does not check what kind of text area
        /// is passed.
        /// </summary>
        void Initialize(object textArea);
        void Show(ImmutableArray<CompletionItemData> completionItems, TextEditorPresenter presenter);
    }
}
