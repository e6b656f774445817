/*
 * Immutable pop-up message; severity icon and text must both be set at creation.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace StEditor.Infrastructure.Adapters.ViewModels;

public sealed class PopupMessageViewModel : ObservableObject
{
    public required MessageSeverity IconType { get; init; }
    public required string Text { get; init; }
}
