// Stand-in for the host IDE's online-mode values: live variables read from the device, code ranges, breakpoint places.

namespace EditorModule.Messages.OnlineMode.Values;

/// <summary>Lines and columns (1-based) of a piece of a component's code, e.g. the debugger location.</summary>
public sealed record SourceRange(int StartLine, int StartColumn, int EndLine, int EndColumn);

/// <summary>A line (1-based) and offset in a component where a breakpoint is or can be.</summary>
public sealed record BreakpointLocation(Guid ComponentUId, int Line, int Offset);
