// Application layer of the ST editor plug-in: what opening a component in
// the editor yields: its source, its file name and the presenter (the tab's agent) that shows it.
using AgentModel.Contract;

namespace StEditor.Application.BoundaryObjects;

public sealed record OpenedDocumentData(string SourceCode, string FileName, IReplyAgent Presenter);
