/*
 * Draws one breakpoint marker per visible line in a margin beside the text view, and turns clicks
 * into add or remove commands. When loaded, it finds the editor presenter through its ancestors'
 * data context and subscribes to that presenter's breakpoint list, its set of possible lines and
 * each breakpoint's property changes. It removes all of these subscriptions when unloaded. Pointer
 * movement records the hovered line so Render can show a preview there. Changes to the watched
 * collections or to a breakpoint's state trigger redraws.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia;
using System;
using Avalonia.Input;
using Avalonia.Media;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using System.Linq;
using System.Collections.Specialized;
using System.ComponentModel;
using AvaloniaEdit.Document;
using AvaloniaEdit;
using StEditor.Application.BoundaryObjects;
using StEditor.Infrastructure.Adapters.ViewModels;
using FunctionalProgramming;
using StEditor.Infrastructure.Adapters.Presenters;
using CommunityToolkit.Mvvm.Input;
using static FunctionalProgramming.Prelude;

namespace StEditor.Infrastructure.Adapters.Margins
{
    public class BreakpointMargin : AbstractMargin
    {
        /// <summary>
        /// Identifies the <see cref="PossibleBreakpointImage"/> avalonia property.
        /// </summary>
        public static readonly StyledProperty<IImage> PossibleBreakpointImageProperty =
            AvaloniaProperty.Register<BreakpointMargin, IImage>(nameof(PossibleBreakpointImage));

        /// <summary>
        /// Identifies the <see cref="PreviewBreakpointImage"/> avalonia property.
        /// </summary>
        public static readonly StyledProperty<IImage> PreviewBreakpointImageProperty =
            AvaloniaProperty.Register<BreakpointMargin, IImage>(nameof(PreviewBreakpointImage));

        /// <summary>
        /// Identifies the <see cref="EnabledBreakpointImage"/> avalonia property.
        /// </summary>
        public static readonly StyledProperty<IImage> EnabledBreakpointImageProperty =
            AvaloniaProperty.Register<BreakpointMargin, IImage>(nameof(EnabledBreakpointImage));

        /// <summary>
        /// Identifies the <see cref="DisabledBreakpointImage"/> avalonia property.
        /// </summary>
        public static readonly StyledProperty<IImage> DisabledBreakpointImageProperty =
            AvaloniaProperty.Register<BreakpointMargin, IImage>(nameof(DisabledBreakpointImage));

        /// <summary>
        /// Identifies the <see cref="BlockedBreakpointImage"/> avalonia property.
        /// </summary>
        public static readonly StyledProperty<IImage> BlockedBreakpointImageProperty =
            AvaloniaProperty.Register<BreakpointMargin, IImage>(nameof(BlockedBreakpointImage));

        /// <summary>
        /// Möglicher Breakpoint Image.
        /// </summary>
        public IImage PossibleBreakpointImage
        {
            get { return GetValue(PossibleBreakpointImageProperty); }
            set { SetValue(PossibleBreakpointImageProperty, value); }
        }

        /// <summary>
        /// Preview Breakpoint Image, wenn über Möglichen Breakpoint gehovert wird.
        /// </summary>
        public IImage PreviewBreakpointImage
        {
            get { return GetValue(PreviewBreakpointImageProperty); }
            set { SetValue(PreviewBreakpointImageProperty, value); }
        }

        /// <summary>
        /// Enabled Breakpoint Image.
        /// </summary>
        public IImage EnabledBreakpointImage
        {
            get { return GetValue(EnabledBreakpointImageProperty); }
            set { SetValue(EnabledBreakpointImageProperty, value); }
        }

        /// <summary>
        /// Disabled Breakpoint Image.
        /// </summary>
        public IImage DisabledBreakpointImage
        {
            get { return GetValue(DisabledBreakpointImageProperty); }
            set { SetValue(DisabledBreakpointImageProperty, value); }
        }

        /// <summary>
        /// Blocked Breakpoint Image.
        /// </summary>
        public IImage BlockedBreakpointImage
        {
            get { return GetValue(BlockedBreakpointImageProperty); }
            set { SetValue(BlockedBreakpointImageProperty, value); }
        }

        /// <inheritdoc/>
        protected override void OnLoaded(RoutedEventArgs e)
            => Some().Tap(_ => base.OnLoaded(e)).Map(_ => TextView).Map(textView => textView.Document)
                .Bind(_ => FindDataContextEditor())
                .Tap(presenter => presenter.BreakpointMarginViewModel.Breakpoints.CollectionChanged += OnBreakpointCollectionChanged)
                .Tap(presenter => presenter.BreakpointMarginViewModel.PossibleBreakpointLineNumbers.CollectionChanged += OnPossiblePlacesChanged)
                .Tap(presenter => _presenter = presenter)
                .Tap(presenter =>
                    presenter.BreakpointMarginViewModel.Breakpoints.ForEach(breakpoint =>
                        breakpoint.PropertyChanged += OnBreakpointPropertyChanged));

        /// <inheritdoc/>
        protected override void OnUnloaded(RoutedEventArgs e)
            => Some().Tap(_ => base.OnUnloaded(e))
                .Tap(_ => _presenter
                    .Tap(presenter => presenter.BreakpointMarginViewModel.Breakpoints.CollectionChanged -= OnBreakpointCollectionChanged)
                    .Tap(presenter => presenter.BreakpointMarginViewModel.PossibleBreakpointLineNumbers.CollectionChanged -= OnPossiblePlacesChanged)
                    .Tap(presenter => presenter.BreakpointMarginViewModel.Breakpoints.ForEach(breakpoint =>
                        breakpoint.PropertyChanged -= OnBreakpointPropertyChanged))
                    .Tap(_ => _presenter = None));

        /// <inheritdoc/>
        protected override Size MeasureOverride(Size availableSize)
        {
            // Without an attached text view the margin asks for no space. Otherwise its width
            // equals one default line height, so a marker fits a square cell, and it asks for no
            // height of its own.
            if (TextView is null)
            {
                return new Size();
            }
            return new Size(TextView.DefaultLineHeight, 0);
        }

        /// <inheritdoc/>
        protected override void OnPointerMoved(PointerEventArgs e)
        {
            // Records the document line under the pointer, which is None below the last visual
            // line. It then redraws that visual line so Render can swap in the preview image.
            _pointerOverLineNumber = GetLineNumberBy(e);
            TextView?.Redraw(GetVisualLineBy(e));
            base.OnPointerMoved(e);
        }

        /// <inheritdoc/>
        protected override void OnPointerExited(PointerEventArgs e)
        {
            // The hovered line is cleared before the redraw so that line falls back to the
            // ordinary possible-breakpoint image.
            _pointerOverLineNumber = None;
            TextView?.Redraw(GetVisualLineBy(e));
            base.OnPointerExited(e);
        }

        /// <inheritdoc/>
        protected override void OnPointerPressed(PointerPressedEventArgs e)
            => GetLineNumberBy(e)
                .Tap(ToggleBreakpoint)
                .Tap(_ => TextView?.Redraw(GetVisualLineBy(e)))
                .Tap(_ => e.Handled = true);

        /// <inheritdoc/>
        public override void Render(DrawingContext context)
            => Some(TextView)
                .Where(textView => textView.VisualLinesValid)
                .Tap(_ => context.DrawRectangle(Brushes.Transparent, null, Bounds))
                .Tap(textView => textView.VisualLines.ForEach(visualLine =>
                        Some(visualLine.FirstDocumentLine.LineNumber)
                            .Map(lineNumber => FindModelAtLine(lineNumber)
                                .Match(
                                    breakpoint => breakpoint.State switch
                                    {
                                        BreakpointDisplayState.Enabled => EnabledBreakpointImage,
                                        BreakpointDisplayState.Disabled => DisabledBreakpointImage,
                                        BreakpointDisplayState.Blocked => BlockedBreakpointImage,
                                        _ => PossibleBreakpointImage
                                    },
                                    () =>
                                    {
                                        // A line without a breakpoint gets no image unless it may
                                        // take one.
                                        if (!CanSetBreakpoint(lineNumber))
                                        {
                                            return null;
                                        }
                                        // The hovered possible line shows the preview image.
                                        // Either branch's image is then centred in its cell: with
                                        // a margin 20 wide and an image 16 wide, x = 10 - 8 = 2;
                                        // with VisualTop 100, VerticalOffset 40, line height 18
                                        // and image height 16, y = 100 - 40 + 9 - 8 = 61.
                                        return _pointerOverLineNumber == lineNumber ? PreviewBreakpointImage : PossibleBreakpointImage;
                                    }))
                            .Map(image => (image, x: Bounds.Width / 2 - image.Size.Width / 2, y: visualLine.VisualTop - textView.VerticalOffset + visualLine.Height / 2 - image.Size.Height / 2))
                            .Tap(tuple => context.DrawImage(tuple.image, new Rect(new Point(tuple.x, tuple.y), tuple.image.Size)))))
                .MatchAll(() => base.Render(context));

        /// <summary>
        /// Keeps PropertyChanged subscriptions in step with the list: OnLoaded covers the
        /// breakpoints present at load, and this handler subscribes later additions and
        /// unsubscribes removals. Additions, removals and a reset redraw the whole view, so
        /// breakpoints changed by code show at once; replace or move actions are ignored.
        /// </summary>
        private void OnBreakpointCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    e.NewItems?.Cast<BreakpointViewModel>().ForEach(item => item.PropertyChanged += OnBreakpointPropertyChanged);
                    TextView.Redraw();
                    break;

                case NotifyCollectionChangedAction.Remove:
                    e.OldItems?.Cast<BreakpointViewModel>().ForEach(item => item.PropertyChanged -= OnBreakpointPropertyChanged);
                    TextView.Redraw();
                    break;

                case NotifyCollectionChangedAction.Reset:
                    TextView.Redraw();
                    break;
            }
        }

        /// <summary>
        /// Any change to the possible lines can change which lines show a marker, so the whole view
        /// is redrawn.
        /// </summary>
        private void OnPossiblePlacesChanged(object sender, NotifyCollectionChangedEventArgs e)
            => TextView.Redraw();

        /// <summary>
        /// Only State changes cause a redraw, and only of the line at the anchor's current offset,
        /// which follows the breakpoint through edits. A breakpoint whose anchor was deleted is
        /// skipped because its offset no longer identifies a line.
        /// </summary>
        private void OnBreakpointPropertyChanged(object? sender, PropertyChangedEventArgs e)
            => Some(TextView.Document)
                .Map(_ => sender as BreakpointViewModel)
                .Where(breakpoint => e.PropertyName == nameof(BreakpointViewModel.State) && !breakpoint.Anchor.IsDeleted)
                .Tap(breakpoint => TextView.Redraw(TextView.Document.GetLineByOffset(breakpoint.Anchor.Offset)));

        /// <summary>
        /// Takes the 1-based document line that was clicked. An existing breakpoint on it is
        /// removed through the presenter's command; otherwise one is added only if the line is in
        /// the possible list, so clicks elsewhere do nothing. Nothing happens while no presenter is
        /// held.
        /// </summary>
        private void ToggleBreakpoint(int lineNumber)
            => Some(TextView)
                .Tap(_ => FindModelAtLine(lineNumber)
                    .Match(
                        _ => _presenter.Tap(presenter => presenter.RemoveBreakpointCommand.Execute(lineNumber)),
                        () => Some()
                            .Where(_ => CanSetBreakpoint(lineNumber))
                            .Tap(_ => _presenter.Tap(presenter => presenter.AddNewBreakpointCommand.Execute(lineNumber))))
            );

        /// <summary>
        /// Matches breakpoints by their anchor's current line, so a breakpoint follows its text
        /// when lines above it change. If several share a line, the first in the list wins.
        /// </summary>
        private Option<BreakpointViewModel> FindModelAtLine(int lineNumber)
            => _presenter.Map(presenter => presenter.BreakpointMarginViewModel.Breakpoints
                .FirstOrDefault(breakpoint => breakpoint.Anchor.Line == lineNumber));

        /// <summary>
        /// A line can take a new breakpoint only if a document is loaded, a presenter is held and
        /// the line appears in PossibleBreakpointLineNumbers. Every other case answers false.
        /// </summary>
        private bool CanSetBreakpoint(int lineNumber)
            => TextView.Document is not null
                ? _presenter.Map(presenter => presenter.BreakpointMarginViewModel.PossibleBreakpointLineNumbers.Contains(lineNumber)).GetOrElse(() => false)
                : false;

        /// <summary>
        /// When a visual line spans several document lines, for example through folding, its first
        /// document line is used.
        /// </summary>
        private Option<int> GetLineNumberBy(PointerEventArgs e)
            => GetVisualLineBy(e) is not VisualLine line
                ? None
                : line.FirstDocumentLine.LineNumber.AsOption();

        /// <summary>
        /// The pointer's Y relative to the text view is a viewport position, so VerticalOffset is
        /// added to reach the document-space visual top. For example, a pointer at 30 with the view
        /// scrolled by 200 looks up 230.
        /// </summary>
        private VisualLine? GetVisualLineBy(PointerEventArgs e)
            => TextView?.GetVisualLineFromVisualTop(e.GetPosition(TextView).Y + TextView.VerticalOffset);

        /// <summary>
        /// Returns the TextEditor of the nearest ancestor whose DataContext is a StEditorPresenter.
        /// If no ancestor has one it returns None, so OnLoaded subscribes to nothing and clicks
        /// change no breakpoints.
        /// </summary>
        private Option<TextEditorPresenter> FindDataContextEditor()
        {
            for (var parent = Parent; parent != null; parent = parent.Parent)
            {
                if (parent.DataContext is StEditorPresenter presenter)
                {
                    return presenter.TextEditor;
                }
            }

            return None;
        }

        /// <summary>
        /// Every handler reaches breakpoint data through this presenter. It is reset to None on
        /// unload, after the subscriptions made in OnLoaded are removed.
        /// </summary>
        private Option<TextEditorPresenter> _presenter = None;

        /// <summary>
        /// Render compares this value with each line to choose the preview image.
        /// </summary>
        private Option<int> _pointerOverLineNumber = None;
    }
}
