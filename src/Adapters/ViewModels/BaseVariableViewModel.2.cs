namespace StEditor.Infrastructure.Adapters.ViewModels;

/// <summary>
/// Derived types: VariableViewModel, EmptyVariableViewModel. 
/// </summary>
public abstract class BaseVariableViewModel : ModifiableViewModel
{
}
