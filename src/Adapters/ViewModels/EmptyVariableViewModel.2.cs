namespace StEditor.Infrastructure.Adapters.ViewModels;

/// <summary>
/// VariablesViewModel может использоваться для обоих ContextView одновременно. (в поведении).
/// Поэтому при удачном удалении для переменной, которая имеет дочку (и не сheckbox.checked) - показывает пустую переменную.
/// Чтобы ни чего не удалять и не вставлять
/// </summary>
internal class EmptyVariableViewModel : BaseVariableViewModel
{
    private EmptyVariableViewModel()
    {
    }

    /// <summary>
    /// A single shared instance; with no equality attributes its hash is always 17.
    /// </summary>
    internal static EmptyVariableViewModel Instance { get; } = new();
    internal string Text { get; } = "+";

    public override IEnumerable<object> GetEqualityAttributes()
    {
        yield break;
    }
}
