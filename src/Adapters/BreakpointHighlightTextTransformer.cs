/*
 * Tints the text of lines that carry a breakpoint. For each visual line AvaloniaEdit builds, it
 * checks the view model's Breakpoints set, which the breakpoint margin edits, and puts one
 * background brush on all of that line's elements.
 */
using System.Collections.Generic;
using AvaloniaEdit.Rendering;
using StEditor.Infrastructure.Adapters.Lsp;
using StEditor.Infrastructure.Adapters.ViewModels;

namespace StEditor.Infrastructure.Adapters
{
    internal sealed class BreakpointHighlightTextTransformer : IVisualLineTransformer
    {
        private readonly TextEditorViewModel _viewModel;
        private readonly Avalonia.Media.IBrush _breakpointBackgroundTextBrush;

        internal BreakpointHighlightTextTransformer(ICodeHighlightBrushes highlightBrushes,
                                                    TextEditorViewModel viewModel)
        {
            _viewModel = viewModel;
            // Resolved once here by key, so Transform reuses the same brush for every marked line.
            _breakpointBackgroundTextBrush =
                highlightBrushes.GetOrDefault("BreakpointTextBackgroundBrushKey");
        }

        public void Transform(ITextRunConstructionContext context, IList<VisualLineElement> elements)
        {
            // Only the visual line's first document line is tested, because Breakpoints holds
            // document line numbers.
            if (_viewModel.Breakpoints.Contains(context.VisualLine.FirstDocumentLine.LineNumber))
            {
                foreach (VisualLineElement element in elements)
                {
                    element.BackgroundBrush = _breakpointBackgroundTextBrush;
                }
            }
        }
    }
}
