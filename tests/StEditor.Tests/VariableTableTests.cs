/*
 * Headless tests of a tab's variable table, mostly on the Counter function block of a fresh copy
 * of the sample project. Rows are added, renamed and removed through the table's presenter
 * commands. The tests then poll until the table, the tab title or the repository reflect the
 * change. They check where added rows go, duplicate-name errors on both rows, which rows can be
 * removed, and typed cell edits reaching the repository.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Headless.XUnit;
using StEditor.Application;
using StEditor.Application.Domain;
using StEditor.Infrastructure.Adapters.Presenters;
using StEditor.Infrastructure.Adapters.ViewModels;

namespace StEditor.Tests;

public class VariableTableTests
{
    /// <summary>
    /// Each call starts a new TestHost with its own temporary copy of the project, so edits never
    /// leak between tests.
    /// </summary>
    private static async Task<(StEditorPresenter Tab, VariableEditorPresenter Table)> OpenCounter()
    {
        var tab = await new TestHost().Open("Counter", Constants.FunctionBlockPluginName);
        return (tab, tab.VariableEditorPresenter);
    }

    /// <summary>
    /// Rows are added before the trailing placeholder, so the new row takes the placeholder's old
    /// index. For example, with three entries (two variables and the placeholder), the new row
    /// lands at index 2 and the placeholder moves to 3.
    /// </summary>
    private static async Task<VariableViewModel> Add(VariableEditorPresenter table)
    {
        var count = table.ViewModel.Variables.Count;
        await table.OnAddNewVariable();
        await TestHost.Until(() => table.ViewModel.Variables.Count == count + 1);
        return (VariableViewModel)table.ViewModel.Variables[count - 1];
    }

    /// <summary>
    /// Stands in for the grid committing a cell edit: only the row's DataContext, the edited view
    /// model, is filled in.
    /// </summary>
    private static Task EditEnded(VariableEditorPresenter table, VariableViewModel row)
        => table.CellEditEndedCommand.ExecuteAsync(new DataGridCellEditEndedEventArgs(null!, new DataGridRow { DataContext = row }, DataGridEditAction.Commit));

    [AvaloniaFact]
    public async Task Add_puts_a_new_row_before_the_placeholder_and_marks_the_tab()
    {
        var (tab, table) = await OpenCounter();

        var added = await Add(table);

        Assert.Equal("Var1", added.VariableName);
        Assert.IsType<EmptyVariableViewModel>(table.ViewModel.Variables[^1]);
        // The trailing asterisk is how the title marks unsaved changes.
        await TestHost.Until(() => tab.Title == "Counter*");
    }

    [AvaloniaFact]
    public async Task A_duplicate_name_marks_both_rows_until_it_is_fixed()
    {
        var (_, table) = await OpenCounter();
        var added = await Add(table);
        var count = table.ViewModel.Variables.OfType<VariableViewModel>().Single(v => v.VariableName == "count");

        // Differs from the existing "count" only in case, and it is the existing row that the next
        // assertion expects to carry an error.
        added.VariableName = "COUNT";
        await EditEnded(table, added);
        await TestHost.Until(() => added.HasErrors());
        // The indexer gives the error text for a property, or null when there is none.
        Assert.NotNull(count[nameof(VariableViewModel.VariableName)]);

        added.VariableName = "total";
        await EditEnded(table, added);
        await TestHost.Until(() => !added.HasErrors());
        Assert.Null(count[nameof(VariableViewModel.VariableName)]);
    }

    [AvaloniaFact]
    public async Task A_program_that_declares_a_name_twice_opens_with_the_error_on_both_rows()
    {
        var host = new TestHost();
        var file = Path.Combine(host.Folder, "Twice.st");
        // Writes a program declaring the same name twice into the host's folder and imports it, so
        // the clash exists before the tab opens.
        File.WriteAllText(file, "PROGRAM Twice\nVAR\n    a : INT;\n    a : BOOL;\nEND_VAR\nEND_PROGRAM\n");
        host.Plugin.Repository.Import(Guid.NewGuid(), Component.Program, file);

        var table = (await host.Open("Twice")).VariableEditorPresenter;

        var rows = table.ViewModel.Variables.OfType<VariableViewModel>().ToList();
        Assert.Equal(2, rows.Count);
        Assert.All(rows, row => Assert.NotNull(row[nameof(VariableViewModel.VariableName)]));
    }

    [AvaloniaFact]
    public async Task Remove_deletes_the_selected_row_but_never_the_placeholder()
    {
        var (tab, table) = await OpenCounter();
        var added = await Add(table);

        // The placeholder is the last row, and removing it must not be allowed.
        table.ViewModel.SelectedRowIndex = table.ViewModel.Variables.Count - 1;
        Assert.False(table.RemoveVariableCommand.CanExecute(null));
        table.ViewModel.SelectedRowIndex = table.ViewModel.Variables.IndexOf(added);
        await table.RemoveVariableCommand.ExecuteAsync(null);

        await TestHost.Until(() => !table.ViewModel.Variables.Contains(added));
        // Removing the only added row returns the table to its saved state, so the asterisk goes.
        await TestHost.Until(() => tab.Title == "Counter");
    }

    [AvaloniaFact]
    public async Task Typing_into_the_type_cell_editor_changes_the_type()
    {
        var host = new TestHost();
        var table = (await host.Open("Counter", Constants.FunctionBlockPluginName)).VariableEditorPresenter;
        var window = TestHost.Show(table);
        var grid = window.GetVisualDescendants().OfType<DataGrid>().Single();

        grid.SelectedItem = table.ViewModel.Variables.OfType<VariableViewModel>().Single(v => v.VariableName == "count");
        // The fourth column is the type column that this test edits.
        grid.CurrentColumn = grid.Columns[3];
        grid.BeginEdit();
        // Runs pending UI work so the cell editor exists before keys are sent to it.
        Dispatcher.UIThread.RunJobs();
        window.KeyTextInput("LREAL");
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);

        // The edit counts only once the repository's stored variable has the new type name.
        await TestHost.Until(() => host.Plugin.Repository.Components.Single(c => c.Name == "Counter")
                                       .Variables.Single(v => v.Name == "count").TypeName == "LREAL");
    }
}
