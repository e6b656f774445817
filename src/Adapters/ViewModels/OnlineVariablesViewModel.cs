/*
 * Builds the table of live controller variables: a hierarchical tree-grid source is created once
 * over the variable collection handed in, with four columns for name, type, current value and
 * prepared value. The name column is also the expander that walks each row's Children. The three
 * template columns get their cell layout from templates found by the resource keys below. The type
 * column reads TypeName directly as text.
 */
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using StEditor.Infrastructure.Properties;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace StEditor.Infrastructure.Adapters.ViewModels;

internal sealed class OnlineVariablesViewModel : ObservableObject
{
    /// <summary>
    /// Keys of the cell templates for the name, value and prepared-value columns; they must match
    /// template resources defined on the view side, or those cells have no layout.
    /// </summary>
    private const string TreeNodeNameResourceKey = "TreeNodeName";
    private const string TreeNodeValueResourceKey = "TreeNodeValue";
    private const string TreeNodePreparedValueResourceKey = "TreeNodePreparedValue";
    public HierarchicalTreeDataGridSource<OnlineVariableViewModel> TreeDataGridSource { get; }

    public OnlineVariablesViewModel(ObservableCollection<OnlineVariableViewModel> onlineVariables)
    {

        OnlineVariables = onlineVariables;
        // Expander rules: rows come from Children, the arrow shows only when Children is
        // non-empty, and the starting open state is read from IsExpanded.
        TreeDataGridSource = new HierarchicalTreeDataGridSource<OnlineVariableViewModel>(OnlineVariables)
        {
            Columns =
            {
                new HierarchicalExpanderColumn<OnlineVariableViewModel>(
                new TemplateColumn<OnlineVariableViewModel>(Resources.VariableNameHeader, TreeNodeNameResourceKey, null, GridLength.Parse("200")),
                x => x.Children,
                x => x.Children.Count > 0,
                x => x.IsExpanded),
                new TextColumn<OnlineVariableViewModel, string>(Resources.VariableTypeHeader, x => x.TypeName, new GridLength(200)),
                new TemplateColumn<OnlineVariableViewModel>(Resources.VariableValueHeader, TreeNodeValueResourceKey, null, GridLength.Parse("200")),
                new TemplateColumn<OnlineVariableViewModel>(Resources.VariablePreparedValueHeader, TreeNodePreparedValueResourceKey, null, GridLength.Parse("*"), new Avalonia.Controls.Models.TreeDataGrid.TemplateColumnOptions<OnlineVariableViewModel>(){MinWidth = GridLength.Parse("200")}),
            }
        };
        TreeDataGridSource.RowSelection.SingleSelect = false;
    }

    /// <summary>
    /// The grid source was built over the instance held at construction, so assigning a new
    /// collection here does not change what TreeDataGridSource shows.
    /// </summary>
    public ObservableCollection<OnlineVariableViewModel> OnlineVariables { get; set; }
}
