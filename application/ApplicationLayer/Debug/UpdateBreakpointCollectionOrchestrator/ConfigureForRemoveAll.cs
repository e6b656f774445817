// Application layer of the ST editor plug-in (written for this repo): configures the breakpoint
// collection orchestrator to remove every breakpoint, answering on the given return channel.
using EditorModule.MessageSystem;

namespace StEditor.Application.ApplicationLayer.Debug.UpdateBreakpointCollectionOrchestrator;

public sealed record ConfigureForRemoveAll(ReturnChannel ReturnChannel);
