/*
 * Shows the language server's completion items in AvaloniaEdit's completion window, in the text
 * area of the tab that asked. The list starts at the word before the caret, so typing on filters
 * it; the chosen item inserts itself (CompletionItemData.Complete).
 */
using System.Collections.Immutable;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Editing;
using StEditor.Infrastructure.Adapters;
using StEditor.Infrastructure.Adapters.Presenters;

namespace StEditor.Infrastructure.Details;

internal sealed class AutoCompletionWindow : IAutoCompletionWindow
{
    private readonly List<TextArea> _textAreas = [];
    private CompletionWindow? _window;

    public void Initialize(object textArea)
    {
        if (textArea is TextArea area && !_textAreas.Contains(area))
        {
            _textAreas.Add(area);
        }
    }

    public void Show(ImmutableArray<CompletionItemData> completionItems, TextEditorPresenter presenter)
    {
        var textArea = _textAreas.FirstOrDefault(area => area.Document == presenter.ViewModel.Editor);
        if (textArea is null || completionItems.IsEmpty)
        {
            return;
        }

        _window?.Close();
        var window = new CompletionWindow(textArea);
        var start = textArea.Caret.Offset;
        while (start > 0 && (char.IsLetterOrDigit(textArea.Document.GetCharAt(start - 1)) || textArea.Document.GetCharAt(start - 1) == '_'))
        {
            start--;
        }

        window.StartOffset = start;
        foreach (var item in completionItems)
        {
            window.CompletionList.CompletionData.Add(item);
        }

        window.CompletionList.SelectItem(textArea.Document.GetText(start, textArea.Caret.Offset - start));
        window.Closed += (_, _) => _window = null;
        _window = window;
        window.Show();
    }
}
