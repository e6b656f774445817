/*
 * Draws gray line numbers, each shifted by a fixed offset from the document's own number and
 * centred horizontally in the margin for every visible line.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;

namespace StEditor.Infrastructure.Adapters.Margins;

public class CustomLineNumberMargin : LineNumberMargin
{
    private readonly int _offset;

    /// <summary>
    /// The offset is added to each 1-based line number, so the default of 1 shows the first line as
    /// 2, and an offset of -1 numbers from 0.
    /// </summary>
    public CustomLineNumberMargin(int offset = 1)
    {
        _offset = offset;
    }

    public override void Render(DrawingContext drawingContext)
    {
        var textView = TextView;
        var size = Bounds.Size;
        if (textView is null || !textView.VisualLinesValid)
        {
            return;
        }

        foreach (var line in textView.VisualLines)
        {
            var lineNumber = line.FirstDocumentLine.LineNumber + _offset;
            var text = new FormattedText((lineNumber).ToString(CultureInfo.CurrentCulture),
                CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                Typeface, EmSize, Brushes.Gray);

            // Y is taken at the top of the first wrapped row's text in document space, where the
            // number's own top goes, and VerticalOffset is subtracted to reach view coordinates.
            var y = line.GetTextLineVisualYPosition(line.TextLines[0], VisualYPosition.TextTop);

            drawingContext.DrawText(text, new Point((size.Width - text.Width) / 2, y - textView.VerticalOffset));
        }
    }
}
