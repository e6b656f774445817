/*
 * Pairs presenters with their views by name: Adapters.Presenters.XPresenter is shown by
 * Details.Views.XView.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace StEditor.Infrastructure.Details;

public sealed class ViewLocator : IDataTemplate
{
    public Control? Build(object? data)
    {
        // For example, Adapters.Presenters.FunctionPresenter maps to Details.Views.FunctionView,
        // and every "Presenter" in the full name is replaced.
        var name = data!.GetType().FullName!.Replace(".Adapters.Presenters.", ".Details.Views.").Replace("Presenter", "View");
        // A name with no matching type yields a text block that shows that name.
        return Type.GetType(name) is { } type ? (Control)Activator.CreateInstance(type)! : new TextBlock { Text = name };
    }

    public bool Match(object? data) => data?.GetType().Namespace == "StEditor.Infrastructure.Adapters.Presenters";
}
