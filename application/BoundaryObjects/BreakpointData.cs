// Application layer of the ST editor plug-in: a breakpoint as the editor and
// the debugger exchange it (line number as in the editor, zero-based offset in the line).
namespace StEditor.Application.BoundaryObjects;

public enum BreakpointDisplayState
{
    Unresolved,
    Enabled,
    Disabled,
    Blocked
}

public sealed record BreakpointData(
    int LineNumber,
    int Offset,
    BreakpointDisplayState State,
    Guid ComponentUId,
    string FileName);
