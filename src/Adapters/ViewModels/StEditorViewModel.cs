/*
 * Holds the edited program's name, its component type and the name's validation error, with change
 * notices on name and error.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using StEditor.Application.Messages;
using System.Collections.Generic;

namespace StEditor.Infrastructure.Adapters.ViewModels;

public class StEditorViewModel : ModifiableViewModel
{
    private Error _nameError;

    public StEditorViewModel(string name, string componentType, Error nameErrorMessage)
    {
        Name = name;
        ComponentType = componentType;
        _nameError = nameErrorMessage;
    }

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    internal string ComponentType { get; }

    public Error NameError
    {
        get => _nameError;
        set => SetProperty(ref _nameError, value);
    }

    /// <summary>
    /// Starts empty, then the constructor overwrites it with the given name.
    /// </summary>
    private string _name = string.Empty;

    /// <summary>
    /// Only Name is yielded, so ComponentType and NameError are not among the equality attributes.
    /// </summary>
    public override IEnumerable<object> GetEqualityAttributes()
    {
        yield return Name;
    }
}
