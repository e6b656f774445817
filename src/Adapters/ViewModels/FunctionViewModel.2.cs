/*
 * Describes a function entry with a return type, the brush for that return type, and a replaceable
 * list of completion items. Name and component type come from StEditorViewModel. Every settable
 * property notifies bindings when it changes.
 */
namespace StEditor.Infrastructure.Adapters.ViewModels;

using System.Collections.ObjectModel;
using Alta.Themes.Controls.CompletionBox;
using Avalonia.Media;
using Application.Messages.CodeCompletionFeature;
using CommunityToolkit.Mvvm.ComponentModel;

internal class FunctionViewModel : StEditorViewModel
{
    private ObservableCollection<CompletionItemData> _completionItems = [];

    public FunctionViewModel(string componentType, string name, string returnType, IBrush foregroundBrush) :
        base(name, componentType)
    {
        _returnType = returnType;
        _foregroundReturnTypeBrush = foregroundBrush;
    }


    public ObservableCollection<CompletionItemData> CompletionItems
    {
        get => _completionItems;
        set => SetProperty(ref _completionItems, value);
    }

    private string _returnType;

    public string ReturnType
    {
        get => _returnType;
        set => SetProperty(ref _returnType, value);
    }


    /// <summary>
    /// The brush and completion items are left out, so entries with the same return type, component
    /// type and name hash alike. The yield order feeds the hash.
    /// </summary>
    public override IEnumerable<object> GetEqualityAttributes()
    {
        yield return ReturnType;
        yield return ComponentType;
        yield return Name;
    }

    private IBrush _foregroundReturnTypeBrush;

    public IBrush ForegroundReturnBrush
    {
        get => _foregroundReturnTypeBrush;
        set => SetProperty(ref _foregroundReturnTypeBrush, value);
    }
}
