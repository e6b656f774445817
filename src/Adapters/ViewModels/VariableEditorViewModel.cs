/*
 * The variable table of a tab: its rows (variables, then the "+" placeholder), the selected row,
 * and the choices the scope, type and property cells offer. Its hash covers every row, so a change
 * to any variable marks the tab as modified.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;

namespace StEditor.Infrastructure.Adapters.ViewModels;

internal sealed class VariableEditorViewModel(ImmutableList<string> scopeSource, ImmutableList<string> propertySource) : ModifiableViewModel
{
    private int _selectedRowIndex = -1;
    private IImmutableList<string> _variableTypeSnippets = ImmutableList<string>.Empty;

    public ObservableCollection<BaseVariableViewModel> Variables { get; } = [];

    public int SelectedRowIndex { get => _selectedRowIndex; set => SetProperty(ref _selectedRowIndex, value); }

    public IImmutableList<string> VariableScopeSnippets { get; } = scopeSource;

    public IImmutableList<string> VariablePropertySnippets { get; } = propertySource;

    public IImmutableList<string> VariableTypeSnippets { get => _variableTypeSnippets; set => SetProperty(ref _variableTypeSnippets, value); }

    public override IEnumerable<object> GetEqualityAttributes() => Variables.Select(variable => (object)variable.GetHashCode());
}
