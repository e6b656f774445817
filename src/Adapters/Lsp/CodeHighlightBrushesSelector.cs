/*
 * Supplies syntax-highlighting brushes read from an Avalonia resource dictionary, keyed by token
 * type without regard to case. A required "default" brush is returned for a null or unknown token
 * type.
 */
using System.Diagnostics.CodeAnalysis;

using Avalonia.Controls;
using Avalonia.Media;

using StEditor.Application;

namespace StEditor.Infrastructure.Adapters.Lsp;

internal sealed class CodeHighlightBrushesSelector : ICodeHighlightBrushesSelector
{
    private readonly IDictionary<string, SolidColorBrush> _brushes;

    private readonly IBrush _defaultBrush;

    private CodeHighlightBrushesSelector(IDictionary<string, SolidColorBrush> brushes)
    {
        _brushes = brushes;
        // A dictionary without a "default" entry is rejected, so GetOrDefault always has a
        // fallback.
        if (!brushes.TryGetValue("default", out SolidColorBrush? defaultBrush))
            throw new InvalidOperationException();
        _defaultBrush = defaultBrush;
    }

    internal static CodeHighlightBrushesSelector From(string resourceFileName, IFileSystemService fileSystemService)
    {
        var loaded = (ResourceDictionary)fileSystemService.LoadAvaloniaResource(new Uri(resourceFileName));
        // Every key must be a string and every value a SolidColorBrush, or the casts throw;
        // OrdinalIgnoreCase lets "Keyword" and "keyword" find the same brush.
        return new CodeHighlightBrushesSelector(loaded
            .ToDictionary(
                pair => (string)pair.Key,
                pair => (SolidColorBrush)loaded[pair.Key]!,
                StringComparer.OrdinalIgnoreCase));
    }

    [SuppressMessage("ReSharper", "SuspiciousTypeConversion.Global")]
    public IEnumerable<string> GetTokenTypes()
    {
        return _brushes.Keys;
    }

    public IBrush GetOrDefault(string? tokenType = null)
    {
        if (tokenType is null) return _defaultBrush;
        if (!_brushes.TryGetValue(tokenType, out SolidColorBrush? solidColorBrush)) return _defaultBrush;
        IBrush result = solidColorBrush;
        return result;
    }
}
