/*
 * View model for a function entry: its return type and that type's brush, plus the completion
 * items offered while editing. Name, component type and name error are passed to
 * StEditorViewModel.
 */
using System.Collections.ObjectModel;
using Alta.Themes.Controls.CompletionBox;
using Avalonia.Media;
using StEditor.Application.Messages;

namespace StEditor.Infrastructure.Adapters.ViewModels;

internal class FunctionViewModel : StEditorViewModel
{
    private string _returnType;
    private IBrush _foregroundReturnTypeBrush;

    public ObservableCollection<CompletionItemData> CompletionItems
    {
        get => _completionItems;
        set => SetProperty(ref _completionItems, value);
    }

    public string ReturnType
    {
        get => _returnType;
        set => SetProperty(ref _returnType, value);
    }

    public IBrush ForegroundReturnBrush
    {
        get => _foregroundReturnTypeBrush;
        set => SetProperty(ref _foregroundReturnTypeBrush, value);
    }

    public FunctionViewModel(string componentType,
                             string name,
                             string returnType,
                             IBrush foregroundBrush,
                             Error nameError)
        : base(name,
               componentType,
               nameError)
    {
        // Fields are set directly, so construction raises no change notifications.
        _returnType = returnType;
        _foregroundReturnTypeBrush = foregroundBrush;
    }

    /// <summary>
    /// Return type, component type and name, in this order, feed the hash; changing the completion
    /// items or the brush leaves it unchanged.
    /// </summary>
    public override IEnumerable<object> GetEqualityAttributes()
    {
        yield return ReturnType;
        yield return ComponentType;
        yield return Name;
    }

    /// <summary>
    /// The field initializer runs before the constructor, so CompletionItems is never null at
    /// start.
    /// </summary>
    private ObservableCollection<CompletionItemData> _completionItems = new();
}
