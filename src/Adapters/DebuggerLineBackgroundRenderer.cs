/*
 * Paints a full-width band behind the line where the debugger currently stands. The brush is
 * looked up by key once, at construction. Drawing happens on the background layer, so the text is
 * painted over the band.
 */
using Avalonia;
using Avalonia.Media;
using AvaloniaEdit.Rendering;
using FunctionalProgramming;
using StEditor.Infrastructure.Adapters.Lsp;
using StEditor.Infrastructure.Adapters.ViewModels;

namespace StEditor.Infrastructure.Adapters
{
    internal sealed class DebuggerLineBackgroundRenderer : BaseRenderer
    {
        private readonly DebuggerLocationViewModel _viewModel;
        private readonly IBrush? _backgroundBrush;

        public DebuggerLineBackgroundRenderer(ICodeHighlightBrushesSelector highlightBrushesSelector, DebuggerLocationViewModel viewModel)
        {
            _viewModel = viewModel;
            _backgroundBrush = highlightBrushesSelector.GetOrDefault("DebuggerLineBackgroundBrushKey");
        }

        public override KnownLayer Layer => KnownLayer.Background;

        /// <summary>
        /// The rectangle spans the view's width at the line's height. VisualTop is in document
        /// coordinates, so ScrollOffset.Y is subtracted; for example, VisualTop 300 with a scroll
        /// of 120 draws at y 180.
        /// </summary>
        public override void Draw(TextView textView, DrawingContext drawingContext)
        {
            // Only line numbers from 1 to the document's line count pass the filters, so
            // GetLineByNumber always gets a valid number; an empty CurrentLine draws nothing.
            _viewModel.CurrentLine
                      .Where(currentLineNumber => !int.IsNegative(currentLineNumber))
                      .Where(currentLineNumber => currentLineNumber <= textView.Document.LineCount)
                      .Where(currentLineNumber => currentLineNumber != 0) // 0 means invisible line
                      .Map(currentLineNumber =>
                          textView.GetOrConstructVisualLine(textView.Document.GetLineByNumber(currentLineNumber)))
                      .Tap(visualLine =>
                          drawingContext.DrawRectangle(_backgroundBrush,
                              null,
                              new Rect(0,
                                       visualLine.VisualTop - textView.ScrollOffset.Y,
                                       textView.Bounds.Width,
                                       visualLine.Height)));
        }
    }
}
