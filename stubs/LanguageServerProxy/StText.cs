// Part of the language-server stand-in: a small Structured Text lexer over one document's text and the
// simple rules that turn its tokens into semantic tokens, diagnostics and completion items.
using System.Collections.Immutable;
using LanguageServerProxy.Messages;
using LanguageServerProxy.Messages.Completion;
using LanguageServerProxy.Messages.Responses.Diagnostics;

namespace LanguageServerProxy;

internal enum StTokenKind
{
    Keyword,
    Type,
    Number,
    String,
    Comment,
    Identifier,
    Punctuation
}

/// <summary>One lexed token: [Start, End) are offsets in the document's text.</summary>
internal readonly record struct StToken(StTokenKind Kind, int Start, int End, string Text)
{
    public string Word => Text.ToUpperInvariant();
}

/// <summary>
/// A document's text, lexed once. Positions are 0-based lines (split at '\n', a '\r' before it is not part of
/// the line) and 0-based character columns in the text as given, header line included.
/// </summary>
internal sealed class StText
{
    /// <summary>
    /// Only these words lex as keywords; IEC 61131-3 edition 3 words outside the list, such as
    /// METHOD, EXTENDS or REF_TO, lex as identifiers instead.
    /// </summary>
    private static readonly string[] KeywordList =
    [
        "IF", "THEN", "ELSIF", "ELSE", "END_IF", "FOR", "TO", "BY", "DO", "END_FOR", "WHILE", "END_WHILE",
        "REPEAT", "UNTIL", "END_REPEAT", "CASE", "OF", "END_CASE", "RETURN", "EXIT", "CONTINUE",
        "VAR", "VAR_INPUT", "VAR_OUTPUT", "VAR_IN_OUT", "VAR_TEMP", "VAR_STAT", "VAR_GLOBAL", "VAR_EXTERNAL",
        "END_VAR", "CONSTANT", "RETAIN", "PERSISTENT", "AT", "PROGRAM", "END_PROGRAM", "FUNCTION", "END_FUNCTION",
        "FUNCTION_BLOCK", "END_FUNCTION_BLOCK", "TYPE", "END_TYPE", "STRUCT", "END_STRUCT", "ARRAY",
        "AND", "OR", "XOR", "NOT", "MOD", "AND_THEN", "OR_ELSE", "TRUE", "FALSE"
    ];

    /// <summary>
    /// Edition 3 types such as LDATE, LTOD and LDT are not in this list, so they lex as
    /// identifiers, and a literal like LTOD#12:00 is read as an identifier, '#', numbers and ':'
    /// rather than one number.
    /// </summary>
    private static readonly string[] TypeList =
    [
        "BOOL", "BYTE", "WORD", "DWORD", "LWORD", "SINT", "INT", "DINT", "LINT", "USINT", "UINT", "UDINT", "ULINT",
        "REAL", "LREAL", "STRING", "WSTRING", "CHAR", "WCHAR", "TIME", "LTIME", "DATE", "TIME_OF_DAY", "TOD",
        "DATE_AND_TIME", "DT"
    ];

    private static readonly HashSet<string> Keywords = new(KeywordList, StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> Types = new(TypeList, StringComparer.OrdinalIgnoreCase);
    private static readonly string[] Blocks = ["IF", "FOR", "WHILE", "REPEAT", "CASE"];
    private static readonly string[] PouHeaders = ["PROGRAM", "FUNCTION", "FUNCTION_BLOCK"];

    /// <summary>Keywords after which a new statement starts on the next line.</summary>
    private static readonly HashSet<string> StatementBoundaries =
    [
        "THEN", "ELSE", "DO", "REPEAT", "OF", "END_IF", "END_FOR", "END_WHILE", "END_REPEAT", "END_CASE",
        "VAR", "VAR_INPUT", "VAR_OUTPUT", "VAR_IN_OUT", "VAR_TEMP", "VAR_STAT", "VAR_GLOBAL", "VAR_EXTERNAL",
        "END_VAR", "CONSTANT", "RETAIN", "PERSISTENT"
    ];

    /// <summary>Keywords that, at the start of the next line, carry on the statement of the line before.</summary>
    private static readonly HashSet<string> Continuations = ["THEN", "DO", "OF", "TO", "BY", "AND", "OR", "XOR", "MOD", "AND_THEN", "OR_ELSE"];

    private static readonly string[] TwoCharOperators = [":=", "=>", "<=", ">=", "<>", "**", ".."];

    private readonly string _text;
    private readonly List<int> _lineStarts = [0];
    private readonly List<StToken> _tokens = [];
    private readonly List<(int Start, int End, string Message)> _faults = [];

    public StText(string text)
    {
        _text = text;
        for (var i = 0; i < text.Length; i++)
        {
            // Only '\n' ends a line here, so a lone '\r' stays inside its line, unlike the
            // Language Server Protocol, which also counts a lone '\r' as a line end; text with
            // such breaks gets other line numbers than a client that follows the protocol.
            if (text[i] == '\n')
            {
                _lineStarts.Add(i + 1);
            }
        }

        Lex();
    }

    /// <summary>
    /// The names are Language Server Protocol token types; every identifier becomes "variable",
    /// even POU and user type names, and punctuation gets none, though the protocol also defines
    /// types such as "function" and "operator".
    /// </summary>
    public static string NameOf(StTokenKind kind) => kind switch
    {
        StTokenKind.Keyword => "keyword",
        StTokenKind.Type => "type",
        StTokenKind.Number => "number",
        StTokenKind.String => "string",
        StTokenKind.Comment => "comment",
        StTokenKind.Identifier => "variable",
        _ => ""
    };

    /// <summary>Every token but punctuation whose kind the legend names; a token spanning lines gives one per line.</summary>
    public ImmutableArray<SemanticToken> SemanticTokens(ImmutableArray<string> legend)
    {
        var result = ImmutableArray.CreateBuilder<SemanticToken>();
        foreach (var token in _tokens)
        {
            var type = legend.IndexOf(NameOf(token.Kind), StringComparer.OrdinalIgnoreCase);
            if (token.Kind == StTokenKind.Punctuation || type < 0)
            {
                continue;
            }

            for (var line = LineOf(token.Start); line <= LineOf(token.End - 1); line++)
            {
                var start = Math.Max(token.Start, _lineStarts[line]);
                var end = Math.Min(token.End, LineContentEnd(line));
                if (end > start)
                {
                    // Modifier bits are always 0 here, whatever modifiers the editor offered,
                    // while the protocol lets a server set any bit of the legend's modifiers.
                    result.Add(new SemanticToken((uint)line, (uint)(start - _lineStarts[line]), (uint)(end - start), (uint)type, 0));
                }
            }
        }

        return result.ToImmutable();
    }

    public IEnumerable<DiagnosticMessage> Diagnostics()
    {
        var result = _faults.Select(f => Diagnostic(f.Start, f.End, DiagnosticMessageSeverity.Error, f.Message)).ToList();
        var code = _tokens.Where(t => t.Kind != StTokenKind.Comment).ToList();

        var open = new Stack<StToken>();
        foreach (var token in code)
        {
            if (token.Text == "(")
            {
                open.Push(token);
            }
            else if (token.Text == ")" && !open.TryPop(out _))
            {
                result.Add(Error(token, "')' has no matching '('."));
            }
        }

        result.AddRange(open.Reverse().Select(t => Error(t, "'(' is not closed.")));

        var blocks = new List<StToken>();
        foreach (var token in code.Where(t => t.Kind == StTokenKind.Keyword))
        {
            var word = token.Word;
            if (Blocks.Contains(word))
            {
                blocks.Add(token);
            }
            else if (word.StartsWith("END_") && Blocks.Contains(word[4..]))
            {
                var at = blocks.FindLastIndex(b => b.Word == word[4..]);
                if (at < 0)
                {
                    result.Add(Error(token, $"{word} has no matching {word[4..]}."));
                    continue;
                }

                result.AddRange(blocks.Skip(at + 1).Select(Unclosed));
                blocks.RemoveRange(at, blocks.Count - at);
            }
        }

        result.AddRange(blocks.Select(Unclosed));
        result.AddRange(MissingSemicolons(code));
        return result;
    }

    /// <summary>
    /// A line is a statement that lacks its ';' when it starts with an identifier, starts a statement (nothing,
    /// ';', ':', a block keyword, a POU header line or a line flagged here before it), ends with a value (identifier, number, string,
    /// TRUE/FALSE, ')' or ']') and the next code token does not carry the statement on (punctuation, THEN, DO,
    /// an operator keyword...). Block headers, declarations ending in ';' and case labels are never flagged.
    /// </summary>
    private IEnumerable<DiagnosticMessage> MissingSemicolons(List<StToken> code)
    {
        var first = 0;
        var flagged = -1;
        while (first < code.Count)
        {
            var line = LineOf(code[first].Start);
            var last = first;
            while (last + 1 < code.Count && LineOf(code[last + 1].Start) == line)
            {
                last++;
            }

            if (code[first].Kind == StTokenKind.Identifier
                && EndsValue(code[last])
                && (first == 0 || flagged == first - 1 || StartsStatementAfter(code, first - 1))
                && (last + 1 == code.Count || !ContinuesStatement(code[last + 1])))
            {
                flagged = last;
                yield return Diagnostic(code[last].Start, code[last].End, DiagnosticMessageSeverity.Warning,
                                        "Missing ';' at the end of the statement.");
            }

            first = last + 1;
        }
    }

    private static bool EndsValue(StToken t)
        => t.Kind is StTokenKind.Identifier or StTokenKind.Number or StTokenKind.String
           || t.Text is ")" or "]" || t.Word is "TRUE" or "FALSE";

    private bool StartsStatementAfter(List<StToken> code, int previous)
    {
        var token = code[previous];
        if (token.Text is ";" or ":" || (token.Kind == StTokenKind.Keyword && StatementBoundaries.Contains(token.Word)))
        {
            return true;
        }

        var line = LineOf(token.Start);
        var lineFirst = code.FindIndex(t => LineOf(t.Start) == line);
        return PouHeaders.Contains(code[lineFirst].Word);
    }

    private static bool ContinuesStatement(StToken next)
        => next.Kind == StTokenKind.Punctuation || (next.Kind == StTokenKind.Keyword && Continuations.Contains(next.Word));

    /// <summary>
    /// Keywords, types and the document's identifiers (but the word being typed) that start with the word
    /// before the caret, each replacing that word; null when the line is not in the document.
    /// </summary>
    public ImmutableArray<CompletionItem>? Completion(uint line, uint offset)
    {
        if (line >= _lineStarts.Count)
        {
            return null;
        }

        var lineStart = _lineStarts[(int)line];
        var caret = Math.Min((int)offset, LineContentEnd((int)line) - lineStart);
        var wordStart = caret;
        while (wordStart > 0 && IsIdentifierPart(_text[lineStart + wordStart - 1]))
        {
            wordStart--;
        }

        var word = _text.Substring(lineStart + wordStart, caret - wordStart);
        var edit = new CompletionTextEdit(new DocumentRange(new DocumentPosition(line, (uint)wordStart),
                                                            new DocumentPosition(line, (uint)caret)), null, null);
        var identifiers = _tokens.Where(t => t.Kind == StTokenKind.Identifier
                                             && (t.Start, t.End) != (lineStart + wordStart, lineStart + caret))
                                 .Select(t => t.Text)
                                 .Distinct(StringComparer.OrdinalIgnoreCase);

        return identifiers.Select(label => (label, kind: "variable"))
                          .Concat(KeywordList.Select(label => (label, kind: "keyword")))
                          .Concat(TypeList.Select(label => (label, kind: "type")))
                          .Where(item => item.label.StartsWith(word, StringComparison.OrdinalIgnoreCase))
                          .Select(item => new CompletionItem(item.label, item.kind, null, edit))
                          .ToImmutableArray();
    }

    private void Lex()
    {
        var i = 0;
        while (i < _text.Length)
        {
            var c = _text[i];
            var start = i;
            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }

            StTokenKind kind;
            if (c == '(' && At(i + 1) == '*')
            {
                var close = _text.IndexOf("*)", i + 2, StringComparison.Ordinal);
                i = close < 0 ? _text.Length : close + 2;
                if (close < 0)
                {
                    _faults.Add((start, start + 2, "Comment is not closed: '(*' has no '*)'."));
                }

                kind = StTokenKind.Comment;
            }
            else if (c == '/' && At(i + 1) == '/')
            {
                i = LineContentEnd(LineOf(i));
                kind = StTokenKind.Comment;
            }
            else if (c is '\'' or '"')
            {
                i++;
                while (i < _text.Length && _text[i] != c && _text[i] is not ('\r' or '\n'))
                {
                    i += _text[i] == '$' && At(i + 1) is not ('\r' or '\n' or '\0') ? 2 : 1;
                }

                if (At(i) == c)
                {
                    i++;
                }
                else
                {
                    _faults.Add((start, i, "String is not closed."));
                }

                kind = StTokenKind.String;
            }
            else if (char.IsAsciiDigit(c))
            {
                i = Skip(i, ch => char.IsAsciiDigit(ch) || ch == '_');
                if (At(i) == '#')
                {
                    // Hex digits are taken after '#' for any base, so 2#12 lexes as one number
                    // with no fault, though IEC 61131-3 allows only the digits 0 and 1 in base 2.
                    i = Skip(i + 1, ch => char.IsAsciiHexDigit(ch) || ch == '_');
                }
                else
                {
                    if (At(i) == '.' && char.IsAsciiDigit(At(i + 1)))
                    {
                        i = Skip(i + 1, ch => char.IsAsciiDigit(ch) || ch == '_');
                    }

                    if (At(i) is 'e' or 'E' && (char.IsAsciiDigit(At(i + 1)) || (At(i + 1) is '+' or '-' && char.IsAsciiDigit(At(i + 2)))))
                    {
                        i = Skip(i + 2, char.IsAsciiDigit);
                    }
                }

                kind = StTokenKind.Number;
            }
            else if (char.IsAsciiLetter(c) || c == '_')
            {
                i = Skip(i, IsIdentifierPart);
                var word = _text[start..i];
                if (At(i) == '#' && (Types.Contains(word) || word.ToUpperInvariant() is "T" or "D" or "LT"))
                {
                    // A typed or duration literal such as INT#5, T#1s or TOD#12:00:00.
                    i = Skip(At(i + 1) is '+' or '-' ? i + 2 : i + 1, ch => char.IsAsciiLetterOrDigit(ch) || ch is '_' or '.' or ':' or '#');
                    kind = StTokenKind.Number;
                }
                else
                {
                    kind = Keywords.Contains(word) ? StTokenKind.Keyword
                         : Types.Contains(word) ? StTokenKind.Type
                         : StTokenKind.Identifier;
                }
            }
            else
            {
                i += i + 1 < _text.Length && TwoCharOperators.Contains(_text.Substring(i, 2)) ? 2 : 1;
                kind = StTokenKind.Punctuation;
            }

            _tokens.Add(new StToken(kind, start, i, _text[start..i]));
        }
    }

    private static bool IsIdentifierPart(char c) => char.IsAsciiLetterOrDigit(c) || c == '_';

    private char At(int i) => i < _text.Length ? _text[i] : '\0';

    private int Skip(int i, Func<char, bool> take)
    {
        while (i < _text.Length && take(_text[i]))
        {
            i++;
        }

        return i;
    }

    private int LineOf(int offset)
    {
        var index = _lineStarts.BinarySearch(offset);
        return index >= 0 ? index : ~index - 1;
    }

    /// <summary>Offset just past the line's last character, before its "\n" or "\r\n".</summary>
    private int LineContentEnd(int line)
    {
        var end = line + 1 < _lineStarts.Count ? _lineStarts[line + 1] - 1 : _text.Length;
        return end > _lineStarts[line] && _text[end - 1] == '\r' ? end - 1 : end;
    }

    private DocumentPosition PositionOf(int offset)
    {
        var line = LineOf(offset);
        return new DocumentPosition((uint)line, (uint)(offset - _lineStarts[line]));
    }

    private DiagnosticMessage Diagnostic(int start, int end, DiagnosticMessageSeverity severity, string message)
        => new(new DocumentRange(PositionOf(start), PositionOf(end)), severity, message);

    private DiagnosticMessage Error(StToken token, string message)
        => Diagnostic(token.Start, token.End, DiagnosticMessageSeverity.Error, message);

    private DiagnosticMessage Unclosed(StToken block) => Error(block, $"{block.Word} has no END_{block.Word}.");
}
