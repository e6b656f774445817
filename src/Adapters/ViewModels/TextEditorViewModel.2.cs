/*
 * Wraps an editor document with a bindable online mode flag and a set of breakpoints.
 */
namespace StEditor.Infrastructure.Adapters.ViewModels;

using AvaloniaEdit.Document;

internal sealed class TextEditorViewModel : ModifiableViewModel
{
    public TextEditorViewModel(TextDocument editor, bool isOnlineModeEnabled)
    {
        Editor = editor;
        IsOnlineModeEnabled = isOnlineModeEnabled;
    }

    private bool _isOnlineModeEnabled;
    public TextDocument Editor { get; }

    public bool IsOnlineModeEnabled
    {
        get => _isOnlineModeEnabled;
        set => SetProperty(ref _isOnlineModeEnabled, value);
    }

    internal HashSet<int> Breakpoints { get; set; } = new();

    public override IEnumerable<object> GetEqualityAttributes()
    {
        // Only the document text feeds the hash, so it changes with every edit, while breakpoints
        // and the online flag do not affect it.
        yield return Editor.Text;
    }
}
