// Stand-in for the theme library's ArrowToolTip: tool-tip content with a severity, a header, a text and any content.
using Avalonia;
using Avalonia.Controls;

namespace Alta.Themes.Controls;

public enum ArrowToolTipSeverity
{
    Information,
    Warning,
    Error
}

public class ArrowToolTip : ContentControl
{
    public static readonly StyledProperty<ArrowToolTipSeverity> SeverityProperty =
        AvaloniaProperty.Register<ArrowToolTip, ArrowToolTipSeverity>(nameof(Severity));

    public static readonly StyledProperty<string?> HeaderTextProperty =
        AvaloniaProperty.Register<ArrowToolTip, string?>(nameof(HeaderText));

    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<ArrowToolTip, string?>(nameof(Text));

    public ArrowToolTipSeverity Severity
    {
        get => GetValue(SeverityProperty);
        set => SetValue(SeverityProperty, value);
    }

    public string? HeaderText
    {
        get => GetValue(HeaderTextProperty);
        set => SetValue(HeaderTextProperty, value);
    }

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }
}
