// Application layer of the ST editor plug-in: the outcome of opening a
// component in the editor; Match runs onSuccess with the opened document, or onError if opening failed.
using StEditor.Application.BoundaryObjects;

namespace StEditor.Application.ApplicationLayer;

public sealed class OpenDocumentResult(Task<OpenedDocumentData> opening)
{
    public async Task<TResult> Match<TResult>(
        Func<OpenedDocumentData, Task<TResult>> onSuccess,
        Func<Exception, Task<TResult>> onError)
    {
        OpenedDocumentData document;
        try
        {
            document = await opening;
        }
        catch (Exception ex)
        {
            return await onError(ex);
        }

        return await onSuccess(document);
    }
}
