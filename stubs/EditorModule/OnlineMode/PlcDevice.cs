// Stand-in for the PLC that the host IDE connects to in online mode (host side): it holds a value per declared
// variable, streams them as OnlineVariable values into a channel, takes prepared / written / forced values and holds breakpoints.
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using EditorModule.Messages.Events.OnlineMode;
using EditorModule.Messages.OnlineMode;
using EditorModule.Messages.OnlineMode.Values;

namespace EditorModule.OnlineMode;

/// <summary>A declared variable; TypeName may name a function block given to Start.</summary>
public sealed record PlcVariable(Guid UId, string Name, string TypeName, string? InitialValue);

/// <summary>A component loaded on the device: a program's variables are instances, a function block's are the members of its instances.</summary>
public sealed record PlcComponent(Guid UId, string Name, bool IsFunctionBlock, IReadOnlyList<PlcVariable> Variables);

/// <summary>
/// Start loads the programs' variables (an instance of a function block gets children `var.member`, ids stable per
/// name) and streams every value each period into a new channel until Stop. Answers to VariableValueChangedEvent go to
/// the callback the host gives: VariableReadyToWriteToDeviceEvent (prepared), VariableWrittenEvent or
/// VariableValueParsingFailedEvent. Safe to use from several threads.
/// </summary>
public sealed class PlcDevice(Func<object, Task> answer, TimeSpan period)
{
    private readonly Lock _gate = new();
    private readonly List<Cell> _cells = [];
    private readonly Dictionary<Guid, List<BreakpointLocation>> _breakpoints = [];
    private Channel<OnlineVariable>? _channel;
    private CancellationTokenSource? _streaming;

    public PlcDevice(Func<object, Task> answer) : this(answer, TimeSpan.FromMilliseconds(500))
    {
    }

    public IReadOnlyList<BreakpointLocation> Breakpoints
    {
        get
        {
            lock (_gate)
            {
                return [.. _breakpoints.Values.SelectMany(locations => locations)];
            }
        }
    }

    /// <summary>Loads the variables (stopping an earlier session) and returns the channel the values stream into.</summary>
    public Channel<OnlineVariable> Start(IEnumerable<PlcComponent> components)
    {
        Stop();
        var all = components.ToList();
        var functionBlocks = all.Where(c => c.IsFunctionBlock).ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
        var channel = Channel.CreateUnbounded<OnlineVariable>();
        var streaming = new CancellationTokenSource();
        lock (_gate)
        {
            foreach (var program in all.Where(c => !c.IsFunctionBlock))
            {
                foreach (var variable in program.Variables)
                {
                    Load(program.UId, variable.UId, variable.Name, variable, functionBlocks, []);
                }
            }

            _channel = channel;
            _streaming = streaming;
        }

        _ = Stream(channel.Writer, streaming.Token);
        return channel;
    }

    /// <summary>Ends the session: streaming stops, the channel completes, values and breakpoints are dropped.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            _streaming?.Cancel();
            _channel?.Writer.TryComplete();
            _streaming = null;
            _channel = null;
            _cells.Clear();
            _breakpoints.Clear();
        }
    }

    /// <summary>Stops streaming the variables (and the members of an instance among them), as when the host stops watching them.</summary>
    public void Remove(IEnumerable<Guid> variableUIds)
    {
        lock (_gate)
        {
            var removed = _cells.Where(c => variableUIds.Contains(c.UId)).ToList();
            _cells.RemoveAll(c => removed.Any(r => r.ComponentUId == c.ComponentUId
                                                   && (r == c || c.Name.StartsWith(r.Name + ".", StringComparison.Ordinal))));
        }
    }

    /// <summary>The component a streamed variable belongs to (null when the device does not hold it).</summary>
    public Guid? ComponentOf(Guid variableUId)
    {
        lock (_gate)
        {
            return _cells.Find(c => c.UId == variableUId)?.ComponentUId;
        }
    }

    /// <summary>Replaces the breakpoints set in a component.</summary>
    public void SetBreakpoints(Guid componentUId, IEnumerable<BreakpointLocation> locations)
    {
        lock (_gate)
        {
            _breakpoints[componentUId] = [.. locations];
        }
    }

    /// <summary>The plug-in's new value for a variable (through the host's event handler); unknown variables are ignored.</summary>
    public Task Handle(VariableValueChangedEvent e)
    {
        object reply;
        lock (_gate)
        {
            if (_cells.Find(c => c.UId == e.VariableUId) is not { } cell)
            {
                return Task.CompletedTask;
            }

            var error = cell.HasChildren ? $"{cell.Name} is a function block instance and has no value of its own." : null;
            var value = error is null ? Parse(cell.TypeName, e.NewValue ?? "", out error) : null;
            if (value is null)
            {
                reply = new VariableValueParsingFailedEvent { VariableUId = cell.UId, ComponentUId = cell.ComponentUId, ErrorMessage = error! };
            }
            else if (e.IsWriteImmediately)
            {
                (cell.Value, cell.IsForced, cell.Prepared) = (value, e.IsForced, null);
                reply = new VariableWrittenEvent { VariableUId = cell.UId, ComponentUId = cell.ComponentUId };
            }
            else
            {
                (cell.Prepared, cell.PreparedIsForced) = (value, e.IsForced);
                reply = new VariableReadyToWriteToDeviceEvent { VariableUId = cell.UId, ComponentUId = cell.ComponentUId };
            }
        }

        return answer(reply);
    }

    /// <summary>Writes every prepared value (with its forcing) and answers VariableWrittenEvent for each.</summary>
    public async Task WritePreparedValues()
    {
        List<VariableWrittenEvent> written = [];
        lock (_gate)
        {
            foreach (var cell in _cells.Where(c => c.Prepared is not null))
            {
                (cell.Value, cell.IsForced, cell.Prepared) = (cell.Prepared!, cell.PreparedIsForced, null);
                written.Add(new VariableWrittenEvent { VariableUId = cell.UId, ComponentUId = cell.ComponentUId });
            }
        }

        foreach (var e in written)
        {
            await answer(e);
        }
    }

    /// <summary>A parent comes before its children, so the table can put each child under its parent row.</summary>
    private void Load(Guid componentUId, Guid uId, string name, PlcVariable variable,
                      Dictionary<string, PlcComponent> functionBlocks, HashSet<string> enclosing)
    {
        var isInstance = functionBlocks.TryGetValue(variable.TypeName, out var functionBlock) && enclosing.Add(functionBlock.Name);
        _cells.Add(new Cell(uId, componentUId, name, variable.TypeName, isInstance)
        {
            Value = isInstance ? "" : Parse(variable.TypeName, variable.InitialValue ?? "", out _) ?? variable.InitialValue ?? ""
        });
        if (!isInstance)
        {
            return;
        }

        foreach (var member in functionBlock!.Variables)
        {
            var childName = name + "." + member.Name;
            Load(componentUId, StableId(componentUId, childName), childName, member, functionBlocks, enclosing);
        }

        enclosing.Remove(functionBlock.Name);
    }

    private async Task Stream(ChannelWriter<OnlineVariable> writer, CancellationToken cancellation)
    {
        using var timer = new PeriodicTimer(period);
        try
        {
            do
            {
                List<OnlineVariable> values;
                lock (_gate)
                {
                    values = [.. _cells.Select(c => new OnlineVariable(c.UId, c.Name, c.Value, c.IsForced, c.TypeName, !c.HasChildren, c.HasChildren))];
                }

                foreach (var value in values)
                {
                    writer.TryWrite(value);
                }
            } while (await timer.WaitForNextTickAsync(cancellation));
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static Guid StableId(Guid componentUId, string name) =>
        new(MD5.HashData(Encoding.UTF8.GetBytes($"{componentUId}/{name.ToUpperInvariant()}")));

    /// <summary>The value as the device shows it, or null with the reason in error. An empty text gives the type's zero.</summary>
    private static string? Parse(string typeName, string text, out string? error)
    {
        var type = Regex.Match(typeName.Trim().ToUpperInvariant(), @"^(\w+)\s*(?:[\(\[]\s*(\d+)\s*[\)\]])?$");
        var baseType = type.Groups[1].Value;
        text = text.Trim();
        if (text.StartsWith(baseType + "#", StringComparison.OrdinalIgnoreCase) && baseType is not ("TIME" or "LTIME"))
        {
            text = text[(baseType.Length + 1)..];
        }

        var value = baseType switch
        {
            "BOOL" => text.ToUpperInvariant() switch
            {
                "" or "FALSE" or "0" => "FALSE",
                "TRUE" or "1" => "TRUE",
                _ => null
            },
            "SINT" => Integer(text, -128, 127),
            "INT" => Integer(text, short.MinValue, short.MaxValue),
            "DINT" => Integer(text, int.MinValue, int.MaxValue),
            "LINT" => Integer(text, long.MinValue, long.MaxValue),
            "USINT" or "BYTE" => Integer(text, 0, byte.MaxValue),
            "UINT" or "WORD" => Integer(text, 0, ushort.MaxValue),
            "UDINT" or "DWORD" => Integer(text, 0, uint.MaxValue),
            "ULINT" or "LWORD" => Integer(text, 0, ulong.MaxValue),
            "REAL" or "LREAL" => Real(text, baseType == "REAL"),
            "STRING" or "WSTRING" => Text(text, type.Groups[2].Success ? int.Parse(type.Groups[2].Value) : 80),
            "TIME" or "LTIME" => Time(text),
            _ => null
        };
        error = value is not null ? null
            : type.Success && Known.Contains(baseType) ? $"'{text}' is not a valid {typeName} value."
            : $"The device cannot write values of type {typeName}.";
        return value;
    }

    private static readonly string[] Known =
    [
        "BOOL", "SINT", "INT", "DINT", "LINT", "USINT", "BYTE", "UINT", "WORD", "UDINT", "DWORD", "ULINT", "LWORD",
        "REAL", "LREAL", "STRING", "WSTRING", "TIME", "LTIME"
    ];

    /// <summary>Decimal or base#digits (2#, 8#, 16#), underscores allowed.</summary>
    private static string? Integer(string text, BigInteger min, BigInteger max)
    {
        var match = Regex.Match(text.Replace("_", ""), @"^([+-]?)(?:(2|8|16)#([0-9A-Fa-f]+)|(\d+))$");
        if (text.Length == 0)
        {
            return "0";
        }

        if (!match.Success)
        {
            return null;
        }

        BigInteger value = 0;
        var radix = match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : 10;
        foreach (var digit in match.Groups[match.Groups[2].Success ? 3 : 4].Value)
        {
            var d = Convert.ToInt32(digit.ToString(), 16);
            if (d >= radix)
            {
                return null;
            }

            value = value * radix + d;
        }

        value = match.Groups[1].Value == "-" ? -value : value;
        return value >= min && value <= max ? value.ToString(CultureInfo.InvariantCulture) : null;
    }

    private static string? Real(string text, bool single)
    {
        if (text.Length == 0)
        {
            return "0.0";
        }

        if (!double.TryParse(text.Replace("_", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            || double.IsInfinity(single ? (float)value : value))
        {
            return null;
        }

        var shown = single ? ((float)value).ToString(CultureInfo.InvariantCulture) : value.ToString(CultureInfo.InvariantCulture);
        return shown.Contains('.') || shown.Contains('E') ? shown : shown + ".0";
    }

    /// <summary>Quoted ('…' or "…") or bare text, at most maxLength characters; shown quoted.</summary>
    private static string? Text(string text, int maxLength)
    {
        if (text.Length >= 2 && (text[0] == '\'' && text[^1] == '\'' || text[0] == '"' && text[^1] == '"'))
        {
            text = text[1..^1];
        }

        return text.Length <= maxLength ? "'" + text + "'" : null;
    }

    /// <summary>T#1h2m3s4ms (TIME#, LTIME#, LT# too; parts d h m s ms, the last may have decimals); shown as T#…</summary>
    private static string? Time(string text)
    {
        if (text.Length == 0)
        {
            return "T#0ms";
        }

        var match = Regex.Match(text.Replace("_", ""),
            @"^(?:T|TIME|LT|LTIME)#(-?)((?:\d+(?:\.\d+)?(?:ms|d|h|m|s))+)$", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return null;
        }

        var milliseconds = 0.0;
        foreach (Match part in Regex.Matches(match.Groups[2].Value, @"(\d+(?:\.\d+)?)(ms|d|h|m|s)", RegexOptions.IgnoreCase))
        {
            milliseconds += double.Parse(part.Groups[1].Value, CultureInfo.InvariantCulture) * part.Groups[2].Value.ToLowerInvariant() switch
            {
                "d" => 86_400_000,
                "h" => 3_600_000,
                "m" => 60_000,
                "s" => 1000,
                _ => 1
            };
        }

        var time = TimeSpan.FromMilliseconds(Math.Round(milliseconds));
        var parts = new[] { (time.Days, "d"), (time.Hours, "h"), (time.Minutes, "m"), (time.Seconds, "s"), (time.Milliseconds, "ms") }
            .Where(p => p.Item1 != 0)
            .Select(p => p.Item1 + p.Item2);
        var shown = string.Concat(parts);
        return "T#" + (shown.Length == 0 ? "0ms" : match.Groups[1].Value + shown);
    }

    private sealed class Cell(Guid uId, Guid componentUId, string name, string typeName, bool hasChildren)
    {
        public Guid UId { get; } = uId;
        public Guid ComponentUId { get; } = componentUId;
        public string Name { get; } = name;
        public string TypeName { get; } = typeName;
        public bool HasChildren { get; } = hasChildren;
        public string Value { get; set; } = "";
        public bool IsForced { get; set; }
        public string? Prepared { get; set; }
        public bool PreparedIsForced { get; set; }
    }
}
