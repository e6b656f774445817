/*
 * Maps token-type names to brushes loaded from an Avalonia resource dictionary. When a token type
 * is null or unknown, it falls back to the brush stored under the key "default".
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.TextFormatting.Unicode;
using Avalonia.Styling;

namespace StEditor.Infrastructure.Adapters.Lsp;

internal sealed class CodeHighlightBrushes : ICodeHighlightBrushes
{
    private readonly IDictionary<string, SolidColorBrush> _brushes;
    private readonly IBrush _defaultBrush;

    /// <summary>
    /// Throws InvalidOperationException unless the dictionary has a "default" entry, so every
    /// instance can answer GetOrDefault.
    /// </summary>
    private CodeHighlightBrushes(IDictionary<string, SolidColorBrush> brushes)
    {
        _brushes = brushes;
        if (!brushes.TryGetValue("default", out var defaultBrush))
        {
            throw new InvalidOperationException();
        }
        _defaultBrush = defaultBrush;
    }

    internal static CodeHighlightBrushes From(string resourceFileName, Application.IFileSystemService fileSystemService)
    {
        var loaded = (ResourceDictionary) fileSystemService.LoadAvaloniaResource(new Uri(resourceFileName));
        // Keys are cast to string and values to SolidColorBrush, so a resource of any other type
        // makes the cast throw. Lookups ignore case, so "Keyword" and "keyword" find the same
        // brush.
        var highlightBrushes = new CodeHighlightBrushes(
            loaded.ToDictionary(
                pair => (string) pair.Key,
                pair => (SolidColorBrush) loaded[pair.Key]!,
                StringComparer.OrdinalIgnoreCase));

        return highlightBrushes;
    }

    /// <summary>
    /// The keys include "default" itself.
    /// </summary>
    public IEnumerable<string> GetTokenTypes() => _brushes.Keys;

    public IBrush GetOrDefault(string? tokenType = null)
    {
        if (tokenType is null)
        {
            return _defaultBrush;
        }
        if (!_brushes.TryGetValue(tokenType, out var brush))
        {
            return _defaultBrush;
        }

        return brush;
    }
}
