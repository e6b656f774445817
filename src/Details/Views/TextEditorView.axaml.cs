/*
 * Exposes the debugger line renderer, the breakpoint and debugger-location margins, the token
 * colorizer and the diagnostic underline renderer as direct Avalonia properties, so the view model
 * can bind them, and wires them into the named AvaloniaEdit TextEditor. The setters for the two
 * renderers and the colorizer only store the value in an Option field. These values are pushed
 * into the editor's TextView each time the control attaches to the visual tree, after any older
 * instances are removed. The two margins go straight into TextArea.LeftMargins when set, and each
 * replaces any earlier instance at a fixed position. On attach, the editor's LineNumberMargin is
 * also swapped for a CustomLineNumberMargin at the same index.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using AvaloniaEdit;
using AvaloniaEdit.Editing;
using FunctionalProgramming;
using StEditor.Infrastructure.Adapters;
using StEditor.Infrastructure.Adapters.Margins;

namespace StEditor.Infrastructure.Details.Views
{
    public partial class TextEditorView : UserControl
    {
        /// <summary>
        /// Must match the Name of the TextEditor in the markup, because every margin accessor and
        /// the attach handler look the editor up by it and throw InvalidOperationException when it
        /// is not found.
        /// </summary>
        private const string EditorName = "Editor";
        
        /// <summary>
        /// Setting only stores the renderer, which reaches the editor on the next attach to the
        /// visual tree, so a value set while already attached is not drawn until then.
        /// </summary>
        internal DebuggerLineBackgroundRenderer DebuggerLineBackgroundRenderer
        {
            set => _debuggerLineBackgroundRenderer = value;
            get => _debuggerLineBackgroundRenderer.Unwrap();
        }
        
        private Option<DebuggerLineBackgroundRenderer> _debuggerLineBackgroundRenderer;
        
        /// <summary>
        /// Registered as a direct property so the Binding on the markup's root element can assign
        /// the renderer from the view model.
        /// </summary>
        internal static readonly DirectProperty<TextEditorView, DebuggerLineBackgroundRenderer> DebuggerLineBackgroundRendererProperty =
            AvaloniaProperty.RegisterDirect<TextEditorView, DebuggerLineBackgroundRenderer>(
                nameof(DebuggerLineBackgroundRenderer),
                view => view.DebuggerLineBackgroundRenderer,
                (view, renderer) => view.DebuggerLineBackgroundRenderer = renderer);

        public TokenColorizingTransformer ColorizingTransformer
        {
            set => _tokenColorizingTransformer = value;
            get => _tokenColorizingTransformer.Unwrap();
        }
        
        private Option<TokenColorizingTransformer> _tokenColorizingTransformer;
        
        public static readonly DirectProperty<TextEditorView, TokenColorizingTransformer> ColorizingTransformerProperty =
            AvaloniaProperty.RegisterDirect<TextEditorView, TokenColorizingTransformer>(
                nameof(ColorizingTransformer),
                view => view.ColorizingTransformer,
                (view, transformer) => view.ColorizingTransformer = transformer);
        
        public BaseRenderer DiagnosticUnderlineBackgroundRenderer
        {
            set => _diagnosticUnderlineRenderer = value;
            get => _diagnosticUnderlineRenderer.Unwrap();
        }
        
        public static readonly DirectProperty<TextEditorView, BaseRenderer> DiagnosticUnderlineBackgroundRendererProperty =
            AvaloniaProperty.RegisterDirect<TextEditorView, BaseRenderer>(
                nameof(DiagnosticUnderlineBackgroundRenderer),
                view => view.DiagnosticUnderlineBackgroundRenderer,
                (view, transformer) => view.DiagnosticUnderlineBackgroundRenderer = transformer);
        
        private Option<BaseRenderer> _diagnosticUnderlineRenderer;

        /// <summary>
        /// The setter removes any existing BreakpointMargin and inserts the new one at index 0,
        /// making it the leftmost margin. The getter uses Single, so exactly one BreakpointMargin
        /// must be present when it is read.
        /// </summary>
        internal BreakpointMargin BreakpointMargin
        {
            set
            {
                var editor = this.FindControl<TextEditor>(EditorName) ?? throw new InvalidOperationException();
                // SingleOrDefault throws if more than one BreakpointMargin is already in the list.
                var margin = editor.TextArea.LeftMargins.OfType<BreakpointMargin>().SingleOrDefault();
                editor.TextArea.LeftMargins.Remove(margin!);
                editor.TextArea.LeftMargins.Insert(0, value);
            }
            get => (this.FindControl<TextEditor>(EditorName) ?? throw new InvalidOperationException()).TextArea.LeftMargins.OfType<BreakpointMargin>().Single();
        }

        internal static readonly DirectProperty<TextEditorView, BreakpointMargin> BreakpointMarginProperty =
            AvaloniaProperty.RegisterDirect<TextEditorView, BreakpointMargin>(
                nameof(BreakpointMargin),
                view => view.BreakpointMargin,
                (view, margin) => view.BreakpointMargin = margin);

        /// <summary>
        /// The new margin is inserted just before the separator Line. For example, with margins
        /// [BreakpointMargin, LineNumberMargin, Line] the Line is at index 2, giving
        /// [BreakpointMargin, LineNumberMargin, DebuggerLocationMargin, Line].
        /// </summary>
        internal DebuggerLocationMargin DebuggerLocationMargin
        {
            set
            {
                var editor = this.FindControl<TextEditor>(EditorName) ?? throw new InvalidOperationException();
                var margin = editor.TextArea.LeftMargins.OfType<DebuggerLocationMargin>().SingleOrDefault();
                editor.TextArea.LeftMargins.Remove(margin!);
                // The index is looked up after the old margin is removed, so a removal ahead of
                // the Line has already shifted it to its current position.
                var lineNumberMargin = editor.TextArea.LeftMargins.OfType<Avalonia.Controls.Shapes.Line>().SingleOrDefault();
                editor.TextArea.LeftMargins.Insert(editor.TextArea.LeftMargins.IndexOf(lineNumberMargin!), value);
            }
            get => (this.FindControl<TextEditor>(EditorName) ?? throw new InvalidOperationException()).TextArea.LeftMargins.OfType<DebuggerLocationMargin>().Single();
        }

        internal static readonly DirectProperty<TextEditorView, DebuggerLocationMargin> DebuggerLocationMarginProperty =
            AvaloniaProperty.RegisterDirect<TextEditorView, DebuggerLocationMargin>(
                nameof(DebuggerLocationMargin),
                view => view.DebuggerLocationMargin,
                (view, margin) => view.DebuggerLocationMargin = margin);

        public TextEditorView()
        {
            InitializeComponent();
            // Wiring waits for attachment because the Option fields are filled by bindings and are
            // read there rather than here.
            AttachedToVisualTree += OnAttachedToVisualTree;
        }

        /// <summary>
        /// Runs on every attach, so each step first removes what an earlier attach added. Without
        /// that, re-attaching would stack duplicate colorizers and renderers in the TextView.
        /// </summary>
        private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            this.FindControl<TextEditor>(EditorName)
                .AsOption()
                .IfNone(() => throw new InvalidOperationException())
                .Tap(editor =>
                {
                    // Matches are collected before removal, because removing items while the live
                    // Where enumeration runs would invalidate it.
                    editor
                        .TextArea
                        .TextView
                        .LineTransformers
                        .Where(item => item is TokenColorizingTransformer) // remove old
                        .ToFList()
                        .Some()
                        .Tap(transformers =>
                        {
                            transformers
                                .ForEach(item => editor.TextArea.TextView.LineTransformers.Remove(item));
                        });
                })
                .Tap(editor => _tokenColorizingTransformer.Tap(transformer => editor.TextArea.TextView.LineTransformers.Add(transformer)))
                .Tap(editor =>
                {
                    // Every BaseRenderer is removed, not only the diagnostic one, while background
                    // renderers of other types are kept.
                    editor
                        .TextArea
                        .TextView
                        .BackgroundRenderers
                        .Where(item => item is BaseRenderer) // remove old
                        .ToFList()
                        .Some()
                        .Tap(renderers =>
                        {
                            renderers
                                .ForEach(item => editor.TextArea.TextView.BackgroundRenderers.Remove(item));
                        });
                })
                .Tap(editor => _diagnosticUnderlineRenderer.Tap(renderer => editor.TextArea.TextView.BackgroundRenderers.Add(renderer)))
                .Tap(editor => _debuggerLineBackgroundRenderer.Tap(renderer => editor.TextArea.TextView.BackgroundRenderers.Add(renderer)))
                .Tap(editor =>
                {
                    // Holds the stock line-number margin's index, or no value when there is no
                    // such margin, in which case no custom margin is added.
                    var editorLineNumberMargin = editor.TextArea.LeftMargins
                        .OfType<LineNumberMargin>()
                        .SingleOrDefault()
                        .AsOption()
                        .Map(oldMargin => editor.TextArea.LeftMargins.IndexOf(oldMargin));
                    
                    editorLineNumberMargin = editorLineNumberMargin.Tap(oldMarginIndex => editor.TextArea.LeftMargins.RemoveAt(oldMarginIndex));
                    // Inserting at the freed index keeps the custom margin in the stock margin's
                    // place, between the breakpoint margin and the separator. Its minimum width of
                    // three digits comes from the markup style.
                    editorLineNumberMargin.Tap(oldMarginIndex => editor.TextArea.LeftMargins.Insert(oldMarginIndex, new CustomLineNumberMargin(1)));
                });
        }
    }
}
