// Application layer of the ST editor plug-in: messages the application
// services send to one editor tab (save state, name, breakpoints, debugger marker, online values).
using System.Collections.Immutable;
using EditorModule.Messages.OnlineMode;
using FunctionalProgramming;
using LanguageServerProxy.Messages;
using StEditor.Application.BoundaryObjects;
using StEditor.Application.Messages;

namespace StEditor.Application.Messages.StEditorPresenter;

public sealed record MarkAsSaved;

public sealed record UpdateName(string NewName, string FileName);

/// <summary>Replaces the tab's editor text and variable table (rollback shows the saved state again).</summary>
public sealed record ReplaceContent(string Text, IImmutableList<VariableData> Variables, IImmutableList<string> TypeNames,
    IReadOnlyCollection<VariableError> VariableErrors);

/// <summary>Ask message; the answer is the tab's whole source text (string).</summary>
public sealed record GetSourceCode;

/// <summary>The document's semantic tokens from the language server (lines counted from the header line).</summary>
public sealed record RedrawHighlight(ImmutableArray<SemanticToken> Tokens);

public sealed record SetBreakpoints(FList<BreakpointData> Breakpoints);

/// <summary>Parallel lists: the lines that can hold a breakpoint and each line's first-code offset.</summary>
public sealed record UpdatePossibleBreakpointLocations(FList<int> LineNumbers, FList<int> Offsets);

public sealed record UpdateDebuggerMarkerLocation(int LineNumber);

public sealed record RemoveDebuggerMarker;

/// <summary>Some: the component's name clashes with another; None: the clash is gone.</summary>
public sealed record UpdateNameIntersectionError(Option<Error> Error);

public sealed record UpdateOnlineVariables(ImmutableArray<OnlineVariable> Variables);

public sealed record ShowDebuggerLocation;

public sealed record RemoveOnlineVariables(FList<Guid> VariableUIds);
