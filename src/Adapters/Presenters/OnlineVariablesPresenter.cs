// Presenter of the online-variable table: fills the tree
// with the device's live values, opens the force window and sends prepared / written / unforced values to the proxy.
using System.Collections;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using AgentModel.Contract;
using Avalonia;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EditorModule.MessageSystem;
using FunctionalProgramming;
using StEditor.Application.ApplicationLayer;
using StEditor.Application.Messages;
using StEditor.Infrastructure.Adapters.ViewModels;
using OnlineVariable = EditorModule.Messages.OnlineMode.OnlineVariable;

namespace StEditor.Infrastructure.Adapters.Presenters;

internal sealed class OnlineVariablesPresenter : ObservableObject
{
    private readonly IAgent<Exception> _errorHandler;
    private readonly IAgent<IOnlineVariableProxyMessage> _onlineVariableProxy;
    /// <summary>Values sent to the proxy and not yet answered by the device, by variable.</summary>
    private readonly Dictionary<Guid, OnlineVariableValueViewModel> _pendingValues = [];
    private ForceWindowPresenter? _forceWindow;

    public OnlineVariablesPresenter(IEventHandler eventHandler,
                                    Guid componentUId,
                                    IAgent<Exception> errorHandler,
                                    IAgent<IOnlineVariableProxyMessage> onlineVariableProxy,
                                    IChangeOnlineVariableService updateOnlineVariableService,
                                    IReplyAgent parent,
                                    int sessionId,
                                    IVerifyOnlineVariableService verifyOnlineVariableService,
                                    IEnumerable<OnlineVariableViewModel> variables)
    {
        _errorHandler = errorHandler;
        _onlineVariableProxy = onlineVariableProxy;
        ViewModel = new OnlineVariablesViewModel(new ObservableCollection<OnlineVariableViewModel>(variables));
        PreparedValueDoubleTappedCommand = new RelayCommand<Panel?>(ShowForceWindow);
        RemoveFixation = new AsyncRelayCommand<object?>(items => RemoveFixationOf(Rows(items)));
        ClearPreparedValue = new RelayCommand<object?>(items => ClearPreparedValueOf(Rows(items)));
        // The expander's state is bound two-way to OnlineVariableViewModel.IsExpanded and children come in the
        // regular value stream, so there is nothing to ask for here (no host message exists to request them).
        ShowChildOnlineVariableCommand = new RelayCommand<object?>(_ => { });
    }

    public OnlineVariablesViewModel ViewModel { get; }

    public ViewRegistrator<ForceWindowPresenter> ForceWindowRegistrator { get; } = new();

    public IRelayCommand<Panel?> PreparedValueDoubleTappedCommand { get; }

    public IAsyncRelayCommand<object?> RemoveFixation { get; }

    public IRelayCommand<object?> ClearPreparedValue { get; }

    public IRelayCommand<object?> ShowChildOnlineVariableCommand { get; }

    private ObservableCollection<OnlineVariableViewModel> TopRows => ViewModel.OnlineVariables;

    /// <summary>
    /// Known variables get their live value; new ones get a row. A name "a.b" goes under the row named "a"
    /// (replacing its placeholder child), any other name goes to the top level. The waiting placeholder rows
    /// go away with the first values.
    /// </summary>
    public void UpdateOnlineVariables(ImmutableArray<OnlineVariable> variables)
    {
        if (variables.IsEmpty)
        {
            return;
        }

        RemovePlaceholders(TopRows);
        foreach (var variable in variables)
        {
            if (Find(variable.UniqueId) is { } row)
            {
                row.VariableValue.Value = variable.Value;
                row.VariableValue.IsForced = variable.IsForced;
                row.CanWriteValue = variable.HasValue;
                continue;
            }

            var siblings = ParentOf(variable.VariableName)?.Children ?? TopRows;
            RemovePlaceholders(siblings);
            siblings.Add(Translator.From(variable));
        }
    }

    /// <summary>The device took the prepared value (proxy reply ApplyVariablePreparedValue).</summary>
    public void UpdateVariablePreparedValue(Guid variableUId)
    {
        if (_pendingValues.Remove(variableUId, out var value) && Find(variableUId) is { } row)
        {
            row.PreparedValue = value;
        }

        CloseForceWindowOf(variableUId);
    }

    /// <summary>The value was written to the device (proxy reply ResetVariablePreparedValue).</summary>
    public void ResetVariablePreparedValue(Guid variableUId)
    {
        _pendingValues.Remove(variableUId);
        if (Find(variableUId) is { } row)
        {
            row.PreparedValue = new OnlineVariableValueViewModel(string.Empty);
        }

        CloseForceWindowOf(variableUId);
    }

    /// <summary>The device could not parse the value; shown in the force window that is waiting for it.</summary>
    public void ShowPreparedValueError(string errorMessage)
    {
        if (_forceWindow is { IsWaiting: true } forceWindow)
        {
            _pendingValues.Remove(forceWindow.ViewModel.VariableUId);
            forceWindow.ShowError(errorMessage);
        }
    }

    public void RemoveVariablesBy(FList<Guid> variableUIds)
    {
        var ids = variableUIds.ToHashSet();
        RemoveRows(TopRows, ids);
        foreach (var id in ids)
        {
            _pendingValues.Remove(id);
            CloseForceWindowOf(id);
        }
    }

    /// <summary>Opens the force window below the double-tapped prepared-value cell, right-aligned with it.</summary>
    private void ShowForceWindow(Panel? cell)
    {
        if (cell is not { DataContext: OnlineVariableViewModel { CanWriteValue: true } row })
        {
            return;
        }

        var prepared = row.PreparedValue;
        var initialValue = prepared.Value.Length > 0 ? prepared.Value : row.VariableValue.Value;
        _forceWindow = new ForceWindowPresenter(
            new ForceWindowViewModel(initialValue, prepared.IsForced || row.VariableValue.IsForced, row.UniqueId, row.VariableValue),
            (viewModel, isWriteImmediately) =>
                Send(viewModel.VariableUId, viewModel.Value ?? string.Empty, viewModel.IsForced, isWriteImmediately));
        var corner = cell.PointToScreen(new Point(cell.Bounds.Width, cell.Bounds.Height));
        ForceWindowRegistrator.Show(_forceWindow, corner.X, corner.Y);
    }

    /// <summary>A forced live value is written back unforced now; a forced prepared value is prepared again unforced.</summary>
    private Task RemoveFixationOf(IEnumerable<OnlineVariableViewModel> rows) =>
        Task.WhenAll(rows.Select(row => row switch
        {
            { VariableValue.IsForced: true } => Send(row.UniqueId, row.VariableValue.Value, false, true),
            { PreparedValue.IsForced: true } => Send(row.UniqueId, row.PreparedValue.Value, false, false),
            _ => Task.CompletedTask,
        }));

    private void ClearPreparedValueOf(IEnumerable<OnlineVariableViewModel> rows)
    {
        foreach (var row in rows)
        {
            _pendingValues.Remove(row.UniqueId);
            row.PreparedValue = new OnlineVariableValueViewModel(string.Empty);
        }
    }

    /// <summary>
    /// Sent to the proxy directly: it handles VariablePreparedValueChanged itself (a ForwardMessage through the tab
    /// only accepts the device's answers) and raises the host's VariableValueChangedEvent.
    /// </summary>
    private async Task Send(Guid variableUId, string value, bool isForced, bool isWriteImmediately)
    {
        _pendingValues[variableUId] = new OnlineVariableValueViewModel(value, isForced);
        try
        {
            await _onlineVariableProxy.Send(new VariablePreparedValueChanged(variableUId, value, isForced, isWriteImmediately));
        }
        catch (Exception e)
        {
            await _errorHandler.Send(e);
        }
    }

    private void CloseForceWindowOf(Guid variableUId)
    {
        if (_forceWindow is { } forceWindow && forceWindow.ViewModel.VariableUId == variableUId)
        {
            forceWindow.Close();
            _forceWindow = null;
        }
    }

    private static IEnumerable<OnlineVariableViewModel> Rows(object? items) =>
        (items as IEnumerable)?.OfType<OnlineVariableViewModel>().ToList() ?? [];

    private OnlineVariableViewModel? Find(Guid uniqueId) => All(TopRows).FirstOrDefault(row => row.UniqueId == uniqueId);

    private OnlineVariableViewModel? ParentOf(string name) =>
        name.LastIndexOf('.') is var dot and > 0
            ? All(TopRows).FirstOrDefault(row => row.Name == name[..dot])
            : null;

    private static IEnumerable<OnlineVariableViewModel> All(IEnumerable<OnlineVariableViewModel> rows) =>
        rows.SelectMany(row => All(row.Children).Prepend(row));

    private static void RemovePlaceholders(ObservableCollection<OnlineVariableViewModel> rows) =>
        RemoveWhere(rows, row => row.UniqueId == Guid.Empty);

    private static void RemoveRows(ObservableCollection<OnlineVariableViewModel> rows, HashSet<Guid> ids)
    {
        RemoveWhere(rows, row => ids.Contains(row.UniqueId));
        foreach (var row in rows)
        {
            RemoveRows(row.Children, ids);
        }
    }

    private static void RemoveWhere(ObservableCollection<OnlineVariableViewModel> rows, Func<OnlineVariableViewModel, bool> predicate)
    {
        for (var i = rows.Count - 1; i >= 0; i--)
        {
            if (predicate(rows[i]))
            {
                rows.RemoveAt(i);
            }
        }
    }
}
