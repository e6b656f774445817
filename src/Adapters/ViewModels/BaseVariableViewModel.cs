/*
 * Common base for variable rows; adds nothing to ModifiableViewModel.
 */
namespace StEditor.Infrastructure.Adapters.ViewModels;

public abstract class BaseVariableViewModel :
    ModifiableViewModel;
