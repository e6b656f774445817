/*
 * Turns a MessageSeverity into the matching tooltip icon for one-way bindings; all four images
 * must be set when the converter is declared.
 */
using System.Diagnostics.CodeAnalysis;

using Avalonia.Data.Converters;
using Avalonia.Media;

using StEditor.Infrastructure.Adapters.ViewModels;

namespace StEditor.Infrastructure.Adapters.Converters;

public sealed class SeverityToToolTipIconConverter : IValueConverter
{
    public required IImage ErrorImageSource { get; set; }

    public required IImage WarningImageSource { get; set; }

    public required IImage InformationImageSource { get; set; }

    public required IImage HintImageSource { get; set; }

    [SuppressMessage(
        "Roslynator",
        "RCS1018: Add accessibility modifiers",
        Justification = "Inherited member of IValueConvert.")]
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Accepts only image targets and MessageSeverity values; anything else, including null,
        // throws.
        if (!targetType.IsAssignableTo(typeof(IImage)) || value is not MessageSeverity severity)
        {
            throw new NotSupportedException();
        }

        // Any severity outside the four named values falls back to the information icon.
        return severity switch
        {
            MessageSeverity.Error => ErrorImageSource,
            MessageSeverity.Warning => WarningImageSource,
            MessageSeverity.Information => InformationImageSource,
            MessageSeverity.Hint => HintImageSource,
            _ => InformationImageSource
        };
    }

    [SuppressMessage(
        "Roslynator",
        "RCS1018: Add accessibility modifiers",
        Justification = "Inherited member of IValueConvert.")]
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // An icon cannot be mapped back to a severity, so a reverse binding always throws.
        throw new NotSupportedException();
    }
}
