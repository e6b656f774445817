// Application layer of the ST editor plug-in: configures the breakpoint
// collection orchestrator to remove every breakpoint, answering on the given return channel.
using EditorModule.MessageSystem;

namespace StEditor.Application.ApplicationLayer.Debug.UpdateBreakpointCollectionOrchestrator;

public sealed record ConfigureForRemoveAll(ReturnChannel ReturnChannel);
