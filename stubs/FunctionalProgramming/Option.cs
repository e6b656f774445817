// Stand-in for the maker's FunctionalProgramming library: the optional value, with the conversions the code relies on.
namespace FunctionalProgramming;

/// <summary>
/// Either a value (Some) or nothing (None); default is None. A null value always makes None, so
/// Map returning null, AsOption(null) and assigning null all give None. Equality compares the
/// state and the value.
/// </summary>
public readonly record struct Option<T>
{
    private readonly T _value;

    internal Option(T value)
    {
        _value = value;
        IsSome = value is not null;
    }

    internal bool IsSome { get; }

    internal T Value => IsSome ? _value : throw new InvalidOperationException("The option is None.");

    public static implicit operator Option<T>(T value) => new(value);

    public static implicit operator Option<T>(OptionNone _) => default;

    public override string ToString() => IsSome ? $"Some({_value})" : "None";
}

/// <summary>The type of <see cref="Prelude.None"/>: converts to None of every Option&lt;T&gt;.</summary>
public readonly struct OptionNone
{
}

public static class Option
{
    public static Option<T> None<T>() => default;
}
