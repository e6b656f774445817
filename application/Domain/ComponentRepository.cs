// Application layer of the ST editor plug-in: the project's components (POUs),
// read from <project>/POU/*.st at start and written back in the same format (header, VAR blocks, body, END_<TYPE>).
using System.Collections.Immutable;
using System.Text;
using StEditor.Application.BoundaryObjects;
using StEditor.Application.BoundaryObjects.Exceptions;
using StEditor.Application.Domain.ProgramCode;

namespace StEditor.Application.Domain;

/// <summary>One component. Type is PROGRAM, FUNCTION or FUNCTION_BLOCK; ReturnType is set for functions only;
/// Body is the code the editor shows (without header, declarations and END line).</summary>
public sealed record Component(
    Guid UId,
    string Type,
    string Name,
    string? ReturnType,
    string FilePath,
    string Body,
    ImmutableList<VariableData> Variables)
{
    public const string Program = "PROGRAM";
    public const string Function = "FUNCTION";
    public const string FunctionBlock = "FUNCTION_BLOCK";
}

/// <summary>Holds the components in memory (safe to use from several agents); Write saves one to its file.</summary>
public sealed class ComponentRepository
{
    private static readonly string[] ElementaryTypes =
    [
        "BOOL", "BYTE", "WORD", "DWORD", "LWORD", "SINT", "INT", "DINT", "LINT", "USINT", "UINT", "UDINT", "ULINT",
        "REAL", "LREAL", "TIME", "LTIME", "DATE", "TIME_OF_DAY", "TOD", "DATE_AND_TIME", "DT", "CHAR", "WCHAR",
        "STRING", "WSTRING"
    ];

    private static readonly string[] Scopes = [.. Enum.GetValues<VariableScopeEnum>().Select(scope => scope.GetInputValue())];

    private readonly Lock _gate = new();
    private readonly string _folder;
    private readonly List<Component> _components;

    private ComponentRepository(string folder, List<Component> components)
    {
        _folder = folder;
        _components = components;
    }

    /// <summary>Reads every POU/*.st of the project folder (none when the folder is missing);
    /// a file that does not follow the format throws FormatException.</summary>
    public static ComponentRepository Load(string projectFolder)
    {
        var folder = Path.Combine(projectFolder, "POU");
        string[] files = Directory.Exists(folder) ? [.. Directory.GetFiles(folder, "*.st").Order(StringComparer.Ordinal)] : [];
        return new ComponentRepository(folder, [.. files.Select(path => Parse(path, File.ReadAllLines(path)))]);
    }

    public IReadOnlyList<Component> Components
    {
        get
        {
            lock (_gate)
            {
                return [.. _components];
            }
        }
    }

    public Component Get(Guid componentUId)
    {
        lock (_gate)
        {
            return _components.Find(c => c.UId == componentUId) ?? throw new ComponentNotFoundException(componentUId);
        }
    }

    /// <summary>Replaces the component by change(component) in one step (in memory only) and returns the new one.</summary>
    public Component Update(Guid componentUId, Func<Component, Component> change)
    {
        lock (_gate)
        {
            var index = _components.FindIndex(c => c.UId == componentUId);
            if (index < 0)
            {
                throw new ComponentNotFoundException(componentUId);
            }

            return _components[index] = change(_components[index]);
        }
    }

    /// <summary>Creates an empty component and its file <folder>/<name>.st (an existing file throws IOException).</summary>
    public Component Add(Guid componentUId, string type, string name, string folder, string? returnType = null)
    {
        var component = new Component(componentUId, type, name, returnType, Path.Combine(folder, name + ".st"), "", []);
        if (File.Exists(component.FilePath))
        {
            throw new IOException($"{component.FilePath} already exists.");
        }

        Write(component);
        lock (_gate)
        {
            _components.Add(component);
        }

        return component;
    }

    /// <summary>Copies a component file of the given type into POU (an existing file throws IOException) and adds its
    /// component; a file that does not follow the format or holds another type throws FormatException and is not copied.</summary>
    public Component Import(Guid componentUId, string type, string sourceFile)
    {
        var target = Path.Combine(_folder, Path.GetFileName(sourceFile));
        var component = Parse(target, File.ReadAllLines(sourceFile)) with { UId = componentUId };
        if (component.Type != type)
        {
            throw new FormatException($"{sourceFile} holds a {component.Type}, not a {type}.");
        }

        Directory.CreateDirectory(_folder);
        File.Copy(sourceFile, target);
        lock (_gate)
        {
            _components.Add(component);
        }

        return component;
    }

    /// <summary>Reads the component's file again (its text, name and variables as last saved); the UId stays.</summary>
    public Component Reload(Guid componentUId)
        => Update(componentUId, c => Parse(c.FilePath, File.ReadAllLines(c.FilePath)) with { UId = c.UId });

    /// <summary>Drops the matching components from memory (their files stay).</summary>
    public void RemoveAll(Predicate<Component> match)
    {
        lock (_gate)
        {
            _components.RemoveAll(match);
        }
    }

    public void Write(Component component)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(component.FilePath)!);
        File.WriteAllText(component.FilePath, ToFileText(component));
    }

    /// <summary>The types a variable may have: the elementary ST types and the project's function blocks.</summary>
    public IImmutableList<string> TypeNames()
    {
        lock (_gate)
        {
            return ElementaryTypes.Concat(_components.Where(c => c.Type == Component.FunctionBlock).Select(c => c.Name))
                .ToImmutableList();
        }
    }

    private static Component Parse(string path, string[] lines)
    {
        var last = Array.FindLastIndex(lines, line => line.Trim().Length > 0);
        var header = last > 0 ? lines[0].Split(':', 2) : [""];
        var words = header[0].Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length != 2 || words[0] is not (Component.Program or Component.Function or Component.FunctionBlock)
            || lines[last].Trim() != "END_" + words[0])
        {
            throw new FormatException($"{path}: not a component file (first line <TYPE> <Name>, last line END_<TYPE>).");
        }

        var variables = ImmutableList.CreateBuilder<VariableData>();
        var next = 1;
        while (NextBlock(lines, next, last) is { } start)
        {
            var block = lines[start].Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var scope = block[0].ToUpperInvariant();
            var property = block.Length > 1 ? block[1].ToUpperInvariant() : "NONE";
            for (next = start + 1; lines[next].Trim().ToUpperInvariant() != "END_VAR"; next++)
            {
                if (next >= last)
                {
                    throw new FormatException($"{path}: {lines[start].Trim()} has no END_VAR.");
                }

                if (ParseDeclaration(path, lines[next], scope, property, variables.Count + 1) is { } variable)
                {
                    variables.Add(variable);
                }
            }

            next++;
        }

        return new Component(Guid.NewGuid(), words[0], words[1], header.Length == 2 ? header[1].Trim() : null, path,
            string.Join(Environment.NewLine, lines[next..last]), variables.ToImmutable());
    }

    /// <summary>The line of the next VAR block header from index on, skipping blank lines; null when the body starts.</summary>
    private static int? NextBlock(string[] lines, int index, int last)
    {
        while (index < last && lines[index].Trim().Length == 0)
        {
            index++;
        }

        return index < last && Scopes.Contains(lines[index].Trim().Split(' ')[0], StringComparer.OrdinalIgnoreCase)
            ? index
            : null;
    }

    /// <summary>`name : TYPE := default; // comment`; blank and comment-only lines give null.</summary>
    private static VariableData? ParseDeclaration(string path, string line, string scope, string property, int ordinal)
    {
        var text = line.Trim();
        if (text.Length == 0 || text.StartsWith("//"))
        {
            return null;
        }

        var end = IndexOfSemicolon(text);
        var assignment = end < 0 ? [] : text[..end].Split(":=", 2);
        var nameAndType = end < 0 ? [] : assignment[0].Split(':', 2);
        if (nameAndType.Length != 2)
        {
            throw new FormatException($"{path}: '{text}' is not a declaration `name : TYPE := default; // comment`.");
        }

        var rest = text[(end + 1)..].Trim();
        return new VariableData(Guid.NewGuid(), ordinal, nameAndType[0].Trim(), nameAndType[1].Trim(), scope, property,
            assignment.Length == 2 ? assignment[1].Trim() : null, rest.StartsWith("//") ? rest[2..].Trim() : "");
    }

    /// <summary>The first ';' outside a string literal, or -1.</summary>
    private static int IndexOfSemicolon(string text)
    {
        var quote = '\0';
        for (var i = 0; i < text.Length; i++)
        {
            if (quote == '\0' && text[i] == ';')
            {
                return i;
            }

            if (text[i] is '\'' or '"')
            {
                quote = quote == '\0' ? text[i] : quote == text[i] ? '\0' : quote;
            }
        }

        return -1;
    }

    /// <summary>Consecutive variables with the same scope and property share one VAR block.</summary>
    private static string ToFileText(Component component)
    {
        var newLine = Environment.NewLine;
        var text = new StringBuilder(component.Type + " " + component.Name
                                     + (component.ReturnType is null ? "" : " : " + component.ReturnType) + newLine);
        VariableData? previous = null;
        foreach (var variable in component.Variables)
        {
            if (previous is null || previous.Scope != variable.Scope || previous.Property != variable.Property)
            {
                text.Append(previous is null ? "" : "END_VAR" + newLine)
                    .Append(variable.Property == "NONE" ? variable.Scope : variable.Scope + " " + variable.Property)
                    .Append(newLine);
            }

            text.Append($"    {variable.Name} : {variable.TypeName}")
                .Append(string.IsNullOrEmpty(variable.DefaultValue) ? "" : " := " + variable.DefaultValue)
                .Append(';')
                .Append(variable.Comment.Length == 0 ? "" : " // " + variable.Comment)
                .Append(newLine);
            previous = variable;
        }

        text.Append(previous is null ? "" : "END_VAR" + newLine);
        text.Append(component.Body.Length == 0 ? "" : component.Body + newLine);
        return text.Append("END_" + component.Type + newLine).ToString();
    }
}
