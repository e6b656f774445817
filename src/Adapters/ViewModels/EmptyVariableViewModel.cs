/*
 * Placeholder row showing "+", with one shared instance; its empty equality attributes give it the
 * hash 17.
 */
namespace StEditor.Infrastructure.Adapters.ViewModels;

internal class EmptyVariableViewModel : BaseVariableViewModel
{
    internal string Text { get; } = "+";

    private EmptyVariableViewModel()
    {
    }

    internal static EmptyVariableViewModel Instance { get; } = new();

    public override IEnumerable<object> GetEqualityAttributes()
    {
        yield break;
    }
}
