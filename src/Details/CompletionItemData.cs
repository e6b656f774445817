/*
 * One entry of the editor's completion list: the language server's item with its label, image
 * and text edit. Complete first tells the tab that an insertion is under way (so the insertion
 * does not ask for completion again), then applies the item's edit while the document is still
 * at the version of the request, or replaces the typed word otherwise.
 */
using AgentModel.Contract;
using Avalonia.Media;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using LanguageServerProxy.Messages.Completion;
using StEditor.Infrastructure.Adapters.Presenters;

namespace StEditor.Infrastructure.Details;

internal sealed class CompletionItemData(CompletionItem item,
                                         IImage? image,
                                         IAgent<Exception> errorHandler,
                                         IAgent presenter,
                                         ITextSourceVersion? documentVersionAtRequest) : ICompletionData
{
    public IImage? Image => image;

    public string Text => item.Label;

    public object Content => item.Label;

    public object? Description => item.LabelDescription;

    public double Priority => 0;

    public void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs)
    {
        try
        {
            presenter.Send(StEditorPresenter.CompletionInProgress.Instance);
            var document = textArea.Document;
            var range = item.TextEditV2 is { } edit ? edit.Range ?? edit.ReplaceRange ?? edit.InsertRange : null;
            // The server counts lines from the header line, so its line n is the editor's line n.
            if (range is not null && documentVersionAtRequest is not null
                && documentVersionAtRequest.BelongsToSameDocumentAs(document.Version)
                && documentVersionAtRequest.CompareAge(document.Version) == 0)
            {
                var start = document.GetOffset((int)range.Start.Line, (int)range.Start.Character + 1);
                var end = document.GetOffset((int)range.End.Line, (int)range.End.Character + 1);
                document.Replace(start, Math.Max(end, completionSegment.EndOffset) - start, item.Label);
            }
            else
            {
                document.Replace(completionSegment, item.Label);
            }
        }
        catch (Exception exception)
        {
            errorHandler.Send(exception);
        }
    }
}
