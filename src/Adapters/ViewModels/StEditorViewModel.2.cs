/*
 * Base view model with a bindable name and a fixed component type. By default only the name feeds
 * the hash, and subclasses override that to add fields.
 */
namespace StEditor.Infrastructure.Adapters.ViewModels;

public class StEditorViewModel : ModifiableViewModel
{
    public StEditorViewModel(string name, string componentType)
    {
        Name = name;
        ComponentType = componentType;
    }

    private string _name = string.Empty;

    internal string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }


    internal string ComponentType { get; }

    public override IEnumerable<object> GetEqualityAttributes()
    {
        yield return Name;
    }
}
