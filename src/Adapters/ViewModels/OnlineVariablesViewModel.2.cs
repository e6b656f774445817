/*
 * Builds the hierarchical grid source for the online variable tree from a root collection of
 * OnlineVariableViewModel nodes. The first column shows the name and expands into each node's
 * Children. The second is a plain text column for the type name. The current and prepared value
 * columns use cell templates found by resource key. The prepared value column takes the remaining
 * width, with a 200-pixel minimum.
 */
namespace StEditor.Infrastructure.Adapters.ViewModels;

using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using CommunityToolkit.Mvvm.ComponentModel;
using Properties;

internal sealed class OnlineVariablesViewModel : ObservableObject
{
    public OnlineVariablesViewModel(ObservableCollection<OnlineVariableViewModel> onlineVariables)
    {
        OnlineVariables = onlineVariables;
        // The template columns look up their cell templates by the resource keys below, so those
        // keys must be defined in resources the view can reach.
        var treeDataGridSource = new HierarchicalTreeDataGridSource<OnlineVariableViewModel>(OnlineVariables)
        {
            Columns =
            {
                new HierarchicalExpanderColumn<OnlineVariableViewModel>(
                    new TemplateColumn<OnlineVariableViewModel>(Resources.VariableNameHeader,
                        TreeNodeNameResourceKey, null,
                        GridLength.Parse("200")),
                    x => x.Children),
                new TextColumn<OnlineVariableViewModel, string>(Resources.VariableTypeHeader, x => x.TypeName,
                    new GridLength(200)),
                new TemplateColumn<OnlineVariableViewModel>(Resources.VariableValueHeader, TreeNodeValueResourceKey,
                    null, GridLength.Parse("200")),
                new TemplateColumn<OnlineVariableViewModel>(Resources.VariablePreparedValueHeader,
                    TreeNodePreparedValueResourceKey, null, GridLength.Parse("*"),
                    new TemplateColumnOptions<OnlineVariableViewModel> { MinWidth = GridLength.Parse("200") }),
            }
        };
        // Allows several rows to be selected at once.
        treeDataGridSource.RowSelection.SingleSelect = false;
        TreeDataGridSource = treeDataGridSource;
    }

    private const string TreeNodeNameResourceKey = "TreeNodeName";
    private const string TreeNodeValueResourceKey = "TreeNodeValue";
    private const string TreeNodePreparedValueResourceKey = "TreeNodePreparedValue";
    public HierarchicalTreeDataGridSource<OnlineVariableViewModel> TreeDataGridSource { get; }
    /// <summary>
    /// The grid source keeps the collection passed to the constructor, so rows change through that
    /// collection rather than by assigning this property.
    /// </summary>
    public ObservableCollection<OnlineVariableViewModel> OnlineVariables { get; set; }
}
