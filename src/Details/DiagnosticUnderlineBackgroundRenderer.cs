/*
 * Draws severity-colored underlines under diagnostic ranges in the lines an AvaloniaEdit text view
 * currently shows. UpdateDiagnostics replaces the normalized range list and asks the attached view
 * to redraw. Draw then walks each visual line, picks the ranges that cover it, turns them into
 * pixel rectangles and strokes a wavy or straight line along each rectangle's bottom. The view is
 * only known after AddToTextView, so updates that arrive earlier store the ranges without
 * redrawing.
 */
using Avalonia;
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using FunctionalProgramming;
using StEditor.Application.BoundaryObjects;
using StEditor.Infrastructure.Adapters;
using StEditor.Infrastructure.Adapters.ViewModels;
using DocumentSegment = AvaloniaEdit.Document.SimpleSegment;

namespace StEditor.Infrastructure.Details;

internal sealed class DiagnosticUnderlineBackgroundRenderer(DiagnosticRangeNormalizer normalizer) : BaseRenderer, IDiagnosticRenderer
{
    private readonly DiagnosticRangeNormalizer _normalizer = normalizer;
    private FList<DiagnosticRangeViewModel> _diagnostics = FList.CreateRange<DiagnosticRangeViewModel>([]);

    /// <summary>
    /// Set by AddToTextView and None until then, so UpdateDiagnostics skips the redraw while no
    /// view is attached.
    /// </summary>
    private Option<TextView> _textView = Option.None<TextView>();

    private readonly Pen _errorPen = CreatePen(Brush.Parse("#EE5580"));
    private readonly Pen _warningPen = CreatePen(Brush.Parse("#DBAD18"));
    private readonly Pen _infoPen = CreatePen(Brush.Parse("#148FC4"));
    private readonly Pen _hintPen = CreatePen(Brush.Parse("#7D8394"));

    public void UpdateDiagnostics(FList<DiagnosticData> diagnostics)
    {
        _diagnostics = _normalizer.NormalizeDiagnostics(diagnostics);
        _textView.Tap(tv =>
        {
            tv.Redraw();
        });
    }

    public override void Draw(TextView textView, DrawingContext drawingContext)
    {
        // Visual line geometry can only be used once the view has laid it out, so nothing is drawn
        // before that.
        if (!textView.VisualLinesValid || _diagnostics.IsEmpty)
        {
            return;
        }
        
        foreach (VisualLine visualLine in textView.VisualLines)
        {
            var lineNumber = visualLine.FirstDocumentLine.LineNumber;
            var documentLength = visualLine.FirstDocumentLine.Length;

            // Keeps the ranges whose StartLine to EndLine span includes this line; the line number
            // is compared as unsigned.
            var affectedDiagnostics = _diagnostics.Where(d =>
                (uint)lineNumber >= d.StartLine &&
                (uint)lineNumber <= d.EndLine);

            foreach (DiagnosticRangeViewModel diagnostic in affectedDiagnostics)
            {
                var visualColumnStart = (uint)lineNumber == diagnostic.StartLine
                    ? ClampToLineLength(diagnostic.StartCharacter, documentLength)
                    : 0;

                var visualColumnEnd = (uint)lineNumber == diagnostic.EndLine
                    ? ClampToLineLength(diagnostic.EndCharacter, documentLength)
                    : documentLength;

                var pen = GetPen(diagnostic.Severity);

                // An empty range has no segment width, so a marker one wide space wide is drawn at
                // that column instead.
                if (visualColumnEnd == visualColumnStart)
                {
                    var point = visualLine.GetVisualPosition(visualLine.GetVisualColumn(visualColumnStart), VisualYPosition.LineBottom);

                    // The visual position includes scrolling and sits at the line bottom, so the
                    // scroll offset is subtracted and one line height is taken off to get a rect
                    // whose bottom is the line bottom.
                    var rect = new Rect(
                        point.X - textView.ScrollOffset.X,
                        point.Y - textView.ScrollOffset.Y - textView.DefaultLineHeight,
                        textView.WideSpaceWidth,
                        textView.DefaultLineHeight);

                    DrawDiagnosticUnderline(drawingContext, pen, rect, diagnostic.Severity);
                }
                else
                {
                    // The columns are offsets within the first document line, so adding its Offset
                    // turns them into document offsets.
                    var documentSegment = new DocumentSegment(
                        visualLine.FirstDocumentLine.Offset + visualColumnStart,
                        visualColumnEnd - visualColumnStart);

                    var rectangles = BackgroundGeometryBuilder.GetRectsForSegment(textView, documentSegment);

                    foreach (Rect rectangle in rectangles)
                    {
                        if (rectangle.Width <= 0)
                        {
                            throw new InvalidOperationException();
                        }

                        DrawDiagnosticUnderline(drawingContext, pen, rectangle, diagnostic.Severity);
                    }
                }
            }
        }
    }

    private static void DrawDiagnosticUnderline(DrawingContext drawingContext, Pen pen, Rect rect, MessageSeverity severity)
    {
        if (severity is MessageSeverity.Error or MessageSeverity.Warning)
        {
            DrawWavyUnderline(drawingContext, pen, rect);
            return;
        }

        DrawUnderline(drawingContext, pen, rect);
    }

    private static void DrawUnderline(DrawingContext drawingContext, Pen pen, Rect rect)
    {
        // Rounding the bottom and subtracting 0.5 centers the 1-unit stroke on a pixel row.
        var y = Math.Round(rect.Bottom) - 0.5;
        drawingContext.DrawLine(pen, new Point(rect.Left, y), new Point(rect.Right, y));
    }

    private static void DrawWavyUnderline(DrawingContext drawingContext, Pen pen, Rect rect)
    {
        var y = Math.Round(rect.Bottom) - 0.5;
        var geometry = new StreamGeometry();

        using (StreamGeometryContext geometryContext = geometry.Open())
        {
            var x = rect.Left;
            var isTop = true;

            geometryContext.BeginFigure(new Point(x, y), false);

            // Each step spans 3 units, with the last step clipped at the right edge, and the
            // control point alternates 1.5 above and below. A 7-wide rect gives an up arc over
            // 0–3, a down arc over 3–6 and an up arc over 6–7.
            while (x < rect.Right)
            {
                var next = Math.Min(x + 3, rect.Right);
                var mid = (x + next) * 0.5;
                var control = y + (isTop ? -1.5 : 1.5);

                geometryContext.QuadraticBezierTo(new Point(mid, control), new Point(next, y));

                x = next;
                isTop = !isTop;
            }
        }

        drawingContext.DrawGeometry(null, pen, geometry);
    }

    private Pen GetPen(MessageSeverity severity)
    {
        return severity switch
        {
            MessageSeverity.Error => _errorPen,
            MessageSeverity.Warning => _warningPen,
            MessageSeverity.Information => _infoPen,
            _ => _hintPen
        };
    }

    private static Pen CreatePen(IBrush brush)
    {
        return new Pen(brush)
        {
            Thickness = 1,
            LineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
    }

    /// <summary>
    /// Keeps a character index within the line: 50 on a 20-char line gives 20, and 5 gives 5.
    /// </summary>
    private static int ClampToLineLength(uint character, int lineLength)
    {
        return character <= (uint)lineLength
            ? (int)character
            : lineLength;
    }

    public override void AddToTextView(TextView textView)
    {
        _textView = textView;
    }
}
