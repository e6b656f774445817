using Avalonia.Headless.XUnit;
using StEditor.Application;
using StEditor.Infrastructure.Adapters.Presenters;

namespace StEditor.Tests;

public class TabTests
{
    [AvaloniaFact]
    public async Task Opening_a_program_gives_a_tab_with_its_name_and_body()
    {
        var host = new TestHost();

        var tab = await host.Open("Main");

        Assert.Equal("Main", tab.Title);
        Assert.StartsWith("(* Counts up to the limit", tab.TextEditor.ViewModel.Editor.Text);
        Assert.Equal(4, tab.VariableEditorPresenter.ViewModel.Variables.Count - 1);
        Assert.False(tab.IsModified());
    }

    [AvaloniaFact]
    public async Task A_function_tab_carries_its_return_type()
    {
        var host = new TestHost();

        var tab = await host.Open("Add", Constants.FunctionPluginName);

        Assert.Equal("INT", Assert.IsType<FunctionPresenter>(tab).Function.ReturnType);
        Assert.Equal(2, tab.VariableEditorPresenter.ViewModel.Variables.Count - 1);
    }
}
