// Stand-in for the theme library's styles: the resource keys, classes and ArrowToolTip look the editor's views use.
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace Alta.Themes;

/// <summary>Add to the application's Styles (after the base theme).</summary>
public partial class AltaTheme : Styles
{
    public AltaTheme() => AvaloniaXamlLoader.Load(this);
}
