// Stand-in for the maker's UniformResourceName library: a URN built from its namespace-specific string.
namespace UniformResourceName;

public sealed record Urn
{
    private Urn(string nss) => Nss = nss;

    public string Nss { get; }

    public static Urn FromNss(string nss) => new(nss);

    public override string ToString() => Nss;
}
