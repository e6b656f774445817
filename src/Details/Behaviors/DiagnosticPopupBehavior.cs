/*
 * Shows a text editor's diagnostic tooltip when the pointer rests over text, and hides it when
 * hovering stops or the pointer leaves. Attaching subscribes three pointer events and detaching
 * removes them. On hover, the pointer is mapped to a document line and column. The
 * TextEditorPresenter found in the editor's DataContext is asked to load messages for that spot,
 * and the tooltip opens only when it reports success. Every close path clears the presenter's
 * messages first, and the static handlers keep no state, taking everything from the sender.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using FunctionalProgramming;
using System;
using AvaloniaEdit.Rendering;
using Avalonia.Xaml.Interactivity;
using AvaloniaEdit;
using StEditor.Infrastructure.Adapters.Presenters;

namespace StEditor.Infrastructure.Details.Behaviors
{
    internal sealed class DiagnosticPopupBehavior : Behavior<TextEditor>
    {
        protected override void OnAttached()
        {
            base.OnAttached();

            if (AssociatedObject is null)
            {
                return;
            }

            AssociatedObject.PointerHover += OnPointerHover;
            AssociatedObject.PointerHoverStopped += OnPointerHoverStopped;
            AssociatedObject.PointerExited += OnPointerExited;
        }

        protected override void OnDetaching()
        {
            if (AssociatedObject is not null)
            {
                AssociatedObject.PointerHover -= OnPointerHover;
                AssociatedObject.PointerHoverStopped -= OnPointerHoverStopped;
                AssociatedObject.PointerExited -= OnPointerExited;
            }

            base.OnDetaching();
        }

        private static void OnPointerHover(object? sender, PointerEventArgs e)
        {
            if (sender is not TextEditor textEditor)
            {
                throw new InvalidOperationException();
            }

            if (textEditor.DataContext is not TextEditorPresenter presenter)
            {
                return;
            }

            // The tooltip closes before each new check so that messages from an earlier spot are
            // not left showing when the new spot has none.
            CloseTooltip(textEditor, presenter);

            var textView = textEditor.TextArea.TextView;
            // Adding the scroll offset puts the point in the document-visual coordinates that
            // GetPosition and GetVisualPosition use; without it a scrolled view would map to the
            // wrong line.
            var position = e.GetPosition(textView) + textView.ScrollOffset;
            var textPosition = textView.GetPosition(position);

            if (textPosition is null)
            {
                return;
            }

            // Column Length + 1 lies just past the last character, for example column 11 on a
            // 10-character line, which gives the x where the line's text ends.
            var lineEndPoint = textView.GetVisualPosition(new TextViewPosition(textPosition.Value.Line,
                                                                               textEditor.Document.GetLineByNumber(
                                                                                   textPosition.Value.Line).Length + 1),
                                                          VisualYPosition.TextTop);

            // A pointer more than one wide-space width to the right of the line end is over empty
            // space, so no tooltip opens.
            if (position.X > lineEndPoint.X + textView.WideSpaceWidth)
            {
                return;
            }

            // Line and visual column are cast to uint, and a false result leaves the tooltip
            // closed.
            if (!presenter.UpdateDiagnosticMessages((uint)textPosition.Value.Line, (uint)textPosition.Value.VisualColumn))
            {
                return;
            }

            ToolTip.SetIsOpen(textEditor, true);

            e.Handled = true;
        }

        private static void OnPointerHoverStopped(object? sender, PointerEventArgs e)
        {
            CloseTooltipFromSender(sender);
        }

        private static void OnPointerExited(object? sender, PointerEventArgs e)
        {
            CloseTooltipFromSender(sender);
        }

        private static void CloseTooltipFromSender(object? sender)
        {
            if (sender is not TextEditor textEditor)
            {
                throw new InvalidOperationException();
            }

            if (textEditor.DataContext is not TextEditorPresenter presenter)
            {
                return;
            }

            CloseTooltip(textEditor, presenter);
        }

        private static void CloseTooltip(TextEditor textEditor, TextEditorPresenter presenter)
        {
            presenter.ClearPopupMessages();
            ToolTip.SetIsOpen(textEditor, false);
        }
    }
}
