/*
 * Hosts an AvaloniaEdit text editor and lets bindings supply its token colorizer,
 * breakpoint-highlight line transformer and breakpoint margin through direct properties. The two
 * transformers are only stored when set, and are installed into the editor's line transformers
 * each time the view attaches to the visual tree. The margin setter changes the editor's left
 * margins immediately.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using FunctionalProgramming;
using StEditor.Infrastructure.Adapters;
using AvaloniaEdit;

namespace StEditor.Infrastructure.Details.Views;

public partial class TextEditorView : UserControl
{
  /// <summary>
  /// Each direct property reads and writes through the matching CLR property below, so bindings and
  /// code share one backing state.
  /// </summary>
  public static readonly DirectProperty<TextEditorView, TokenColorizingTransformer> ColorizingTransformerProperty =
    AvaloniaProperty.RegisterDirect<TextEditorView, TokenColorizingTransformer>(
      nameof(ColorizingTransformer),
      view => view.ColorizingTransformer,
      (view, transformer) => view.ColorizingTransformer = transformer);

  internal static readonly DirectProperty<TextEditorView, BreakpointMargin> BreakpointMarginProperty =
    AvaloniaProperty.RegisterDirect<TextEditorView, BreakpointMargin>(
      nameof(BreakpointMargin),
      view => view.BreakpointMargin,
      (view, margin) => view.BreakpointMargin = margin);

  internal static readonly DirectProperty<TextEditorView, BreakpointHighlightTextTransformer>
    BreakpointTextTransformerProperty = AvaloniaProperty.RegisterDirect<TextEditorView,
      BreakpointHighlightTextTransformer>(
      nameof(BreakpointTextTransformer),
      view => view.BreakpointTextTransformer,
      (view, transformer) => view.BreakpointTextTransformer = transformer);

  public TokenColorizingTransformer ColorizingTransformer
  {
    // Reads the Option stored by the setter; until a value is set the field holds None.
    get => _tokenColorizingTransformer.Unwrap();
    // Only stores the value; the editor picks it up on the next visual-tree attach.
    set => _tokenColorizingTransformer = value;
  }

  internal BreakpointMargin BreakpointMargin
  {
    // Requires exactly one BreakpointMargin among the left margins, and throws
    // InvalidOperationException when no "Editor" control is found.
    get => (this.FindControl<TextEditor>(EditorName) ?? throw new InvalidOperationException())
      .TextArea.LeftMargins.OfType<BreakpointMargin>().Single();
    set
    {
      var editor = this.FindControl<TextEditor>(EditorName) ?? throw new InvalidOperationException();
      // Removing the existing breakpoint margin first makes a set replace it instead of stacking a
      // second one.
      editor.TextArea.LeftMargins.Remove(editor.TextArea.LeftMargins.OfType<BreakpointMargin>().SingleOrDefault());
      // Index 0 places the margin ahead of every other left margin.
      editor.TextArea.LeftMargins.Insert(0, value);
    }
  }

  internal BreakpointHighlightTextTransformer BreakpointTextTransformer
  {
    get => _breakpointHighlightTextTransformer.Unwrap();
    set => _breakpointHighlightTextTransformer = value;
  }


  public TextEditorView()
  {
    InitializeComponent();
    // Transformers are wired on attach rather than here, so values set after construction are
    // included.
    AttachedToVisualTree += OnAttachedToVisualTree;
  }

  private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
  {
    // Matching transformers are copied to a list before removal so LineTransformers is not changed
    // while it is enumerated; removing them first keeps repeated attaches from adding duplicates,
    // then the breakpoint highlighter is added before the token colorizer.
    this.FindControl<TextEditor>(EditorName).AsOption()
      .IfNone(() => throw new InvalidOperationException())
      .Tap(editor => Prelude.Some(
        editor.TextArea.TextView.LineTransformers
          .Where(item => item is TokenColorizingTransformer or BreakpointHighlightTextTransformer)
          .ToFList())
        .Tap(transformers => transformers
          .ForEach(item => editor.TextArea.TextView.LineTransformers.Remove(item))))
      .Tap(editor => _breakpointHighlightTextTransformer
        .Tap(transformer => editor.TextArea.TextView.LineTransformers.Add(transformer)))
      .Tap(editor => _tokenColorizingTransformer
        .Tap(transformer => editor.TextArea.TextView.LineTransformers.Add(transformer)));
  }

  private Option<BreakpointHighlightTextTransformer> _breakpointHighlightTextTransformer = Option<BreakpointHighlightTextTransformer>.None;
  private Option<TokenColorizingTransformer> _tokenColorizingTransformer = Option<TokenColorizingTransformer>.None;
  /// <summary>
  /// FindControl looks up the hosted editor by this name.
  /// </summary>
  private const string EditorName = "Editor";
}
