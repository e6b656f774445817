/*
 * Message carrying the full text and file name of an edited source, together with an optional
 * completion request to send along with it.
 */
using FunctionalProgramming;
using LanguageServerProxy.Messages.Requests;

namespace StEditor.Infrastructure.Adapters.Messages;

public class SourceCodeChanged
{
	public string SourceCode { get; }

	public string FileName { get; }

	public Option<CompletionListRequest> AutoCompletionRequest { get; }

	public SourceCodeChanged(string sourceCode, string fileName, Option<CompletionListRequest> autoCompletionRequest)
	{
		SourceCode = sourceCode;
		FileName = fileName;
		AutoCompletionRequest = autoCompletionRequest;
	}
}
