// Stand-in for the maker's FunctionalProgramming library: the value that carries no information.
namespace FunctionalProgramming;

public readonly record struct Unit
{
    public static Unit Default => default;
}
