/*
 * Headless Avalonia tests that open components through TestHost and check the resulting tab. They
 * check its title, source text, variable rows and modified state, the return type carried by a
 * function tab, and where the line-number margin draws its first number.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using StEditor.Infrastructure.Adapters.Margins;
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
        // The variable list ends in a placeholder row, so the count of real variables is one less.
        Assert.Equal(4, tab.VariableEditorPresenter.ViewModel.Variables.Count - 1);
        Assert.False(tab.IsModified());

        // The line numbers stand level with their lines: the first one's top is the first line's top.
        var window = TestHost.Show(tab);
        // Runs the queued layout work so the editor and its margins exist before they are searched
        // for.
        Dispatcher.UIThread.RunJobs();
        var margin = window.GetVisualDescendants().OfType<TextEditor>().First().TextArea.LeftMargins.OfType<CustomLineNumberMargin>().Single();
        // The margin is rendered into a DrawingGroup so that the bounds of what it draws can be
        // measured.
        var drawn = new DrawingGroup();
        using (var context = drawn.Open())
        {
            margin.Render(context);
        }
        // A quarter of a line height is allowed as slack between the first number's top and the
        // top of the text.
        Assert.InRange(drawn.GetBounds().Top, 0, margin.TextView.DefaultLineHeight / 4);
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
