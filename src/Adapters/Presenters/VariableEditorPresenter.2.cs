/*
 * Drives a grid of variables for one component. User edits become messages sent through the
 * sequential dispatcher, whose handlers pass them to the add, change and remove services. Results
 * come back as messages to the presenter's own agent, which runs HandleMessage on a scheduler
 * built from the synchronization context current during construction, so grid updates happen
 * there. Initialize must run before the commands, because they fail while no component id is set.
 * The variable list always ends in a placeholder row: Initialize appends it, and insertions go
 * before it.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using AvaloniaEdit.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FunctionalProgramming;
using StEditor.Application.ApplicationLayer;
using StEditor.Application.BoundaryObjects.Extensions;
using StEditor.Application.Domain.ProgramCode;
using StEditor.Application.Messages;
using StEditor.Infrastructure.Adapters.Messages;
using StEditor.Infrastructure.Adapters.ViewModels;
using Agent = AgentModel.Agent;
using AgentModel.Implementations;
using AgentModel.Contract;
using System.Collections.Immutable;

namespace StEditor.Infrastructure.Adapters.Presenters;

internal sealed class VariableEditorPresenter
    : ObservableObject
    , IAgent
{
    /// <summary>
    /// Agent that processes incoming messages with HandleMessage; it is also put into each outgoing
    /// request.
    /// </summary>
    private readonly IAgent _self;
    private readonly IAddNewVariableService _addNewVariableService;
    private readonly IChangeVariableService _changeVariableService;
    private readonly IRemoveVariableService _removeVariableService;
    private readonly IAgent<Exception> _errorHandler;
    private readonly ISequentiallyMessageDispatcher _viewMessageDispatcher;
    /// <summary>
    /// Hash code of ViewModel captured by Handle(MarkAsSaved); zero until then.
    /// </summary>
    private int _initModification;
    /// <summary>
    /// Set by Initialize; while it is null, every command and the removal reply fail with
    /// InvalidOperationException.
    /// </summary>
    private Guid? _componentUId;

    public event EventHandler? VariablesUpdated;

    public VariableEditorViewModel ViewModel { get; }
    
    public IAsyncRelayCommand CellEditEndedCommand { get; }

    public IAsyncRelayCommand RemoveVariableCommand { get; }

    /// <summary>
    /// Leaves every service, command and ViewModel unset.
    /// </summary>
    public VariableEditorPresenter()
    { }

    public VariableEditorPresenter
    (
        IAddNewVariableService addNewVariableService,
        IChangeVariableService changeVariableService,
        IRemoveVariableService removeVariableService,
        IAgent<Exception> errorHandler,
        ISequentiallyMessageDispatcher viewMessageDispatcher)
    {
        _addNewVariableService = addNewVariableService;
        _changeVariableService = changeVariableService;
        _removeVariableService = removeVariableService;
        _errorHandler = errorHandler;
        _viewMessageDispatcher = viewMessageDispatcher;
        _self = Agent.Start(Agent.NameFromType(this), HandleMessage, errorHandler.Send, null, TaskScheduler.FromCurrentSynchronizationContext(), false);

        var variableScopes = new List<string>();
        // Scope and property choices are the string forms of all enum values, in the order
        // Enum.GetValues returns them.
        foreach (string v in Enum.GetValues<VariableScopeEnum>().Select(VariableConverter.ConvertFrom))
        {
            variableScopes.Add(v);
        }

        var variableScopes2 = ImmutableList.Create<string>(variableScopes.ToArray());

        var variableProperties = new List<string>();
        foreach (string v in Enum.GetValues<VariablePropertyEnum>().Select(VariableConverter.ConvertFrom))
        {
            variableProperties.Add(v);
        }

        var variableProperties2 = ImmutableList.Create<string>(variableProperties.ToArray());

        ViewModel = new VariableEditorViewModel(
            variableScopes: variableScopes2,
            variableProperties2);
        CellEditEndedCommand = new AsyncRelayCommand<DataGridCellEditEndedEventArgs?>(OnCellEditEnded);
        // Removal is enabled only when the selected row comes before the last one, so the
        // placeholder row cannot be removed.
        RemoveVariableCommand = new DataGridRelayCommand(new AsyncRelayCommand(
            OnRemoveVariable,
            () => ViewModel.SelectedRowIndex >= 0 && ViewModel.SelectedRowIndex < ViewModel.Variables.Count - 1));

        viewMessageDispatcher.RegisterHandler<ChangeVariableByUId>(Handle);
        viewMessageDispatcher.RegisterHandler<Application.Messages.VariableEditorPresenter.RemoveVariableByUId>(Handle);
        viewMessageDispatcher.RegisterHandler<AddNewVariableByComponentUId>(Handle);

    }

    /// <summary>
    /// Replaces all rows with the given variables plus the trailing placeholder, sets the type
    /// suggestions and applies the errors to the new rows.
    /// </summary>
    internal void Initialize(
        Guid componentUId,
        IImmutableList<Application.BoundaryObjects.VariableData> variables,
        IImmutableList<string> typeNames,
        IReadOnlyCollection<VariableError> errors)
    {
        _componentUId = componentUId;
        ViewModel.Variables.Clear();
        ViewModel.Variables.AddRange(variables.Select(VariableViewModel.From));
        ViewModel.Variables.Add(EmptyVariableViewModel.Instance);
        ViewModel.VariableTypeSnippets = typeNames;
        UpdateErrors(errors);
    }

    /// <summary>
    /// These handlers run when the dispatcher delivers a request and return the service's task
    /// unchanged.
    /// </summary>
    private Task Handle(AddNewVariableByComponentUId m)
    {
        return _addNewVariableService.Handle(m);
    }

    private Task Handle(Application.Messages.VariableEditorPresenter.RemoveVariableByUId m)
    {
        return _removeVariableService.Handle(m);
    }

    private Task Handle(ChangeVariableByUId m)
    {
        return _changeVariableService.Handle(m);
    }

    public Task OnAddNewVariable()
    {
        // Without a component id the attempt fails and the exception is passed to the error
        // handler. Otherwise the request carries the component id and this presenter's agent.
        return Prelude
            .TryCatch(() =>
            {
                if (!_componentUId.HasValue)
                {
                    throw new InvalidOperationException();
                }
                return _viewMessageDispatcher.Send(new AddNewVariableByComponentUId(_componentUId.Value, _self));
            })
            .Match(_ => Task.CompletedTask, _errorHandler.Send);
    }

    /// <summary>
    /// Проверка наличия изменений в ViewModel.
    /// </summary>
    public bool IsModified()
    {
        return this._initModification != ViewModel.GetHashCode();
    }

    private Task OnCellEditEnded(DataGridCellEditEndedEventArgs? e)
    {
        return Prelude
            .TryCatch(async () =>
            {
                if (!_componentUId.HasValue)
                {
                    throw new InvalidOperationException();
                }

                // Only the row whose edit ended is sent, with all its fields; a missing event, or
                // a row bound to some other object, fails.
                VariableViewModel variableViewModel = (e?.Row.DataContext as VariableViewModel)
                    ?? throw new InvalidOperationException();

                // Collects the ids of every row that currently has errors. The query is deferred,
                // so it runs when the receiver enumerates it, not at this point.
                var changedVariableGuids = ViewModel.Variables.OfType<VariableViewModel>()
                    .Where(item => item.HasErrors())
                    .Select(item => item.VariableUId);

                await _viewMessageDispatcher
                    .Send(new ChangeVariableByUId(
                        variableViewModel.VariableUId,
                        _componentUId.Value,
                        variableViewModel.OrdinalNumber,
                        variableViewModel.VariableName,
                        variableViewModel.VariableScope,
                        variableViewModel.VariableTypeName,
                        variableViewModel.DefaultValue,
                        variableViewModel.VariableProperty,
                        variableViewModel.Comment,
                        changedVariableGuids,
                        _self));
            })
            .Match(_ => Task.CompletedTask, _errorHandler.Send);
    }

    private Task OnRemoveVariable()
    {
        return Prelude
            .TryCatch(async () =>
            {
                if (!_componentUId.HasValue)
                {
                    throw new InvalidOperationException();
                }

                // This bounds check also covers the placeholder row. A row that is not a
                // VariableViewModel returns without sending anything.
                int index = ViewModel.SelectedRowIndex;
                if (index < 0 || index >= ViewModel.Variables.Count)
                {
                    throw new InvalidOperationException();
                }

                if ((ViewModel.Variables[index] as VariableViewModel) is not { } variableViewModel)
                {
                    return;
                }

                await _viewMessageDispatcher.Send(new Application.Messages.VariableEditorPresenter.RemoveVariableByUId(variableViewModel.VariableUId, _componentUId.Value, _self));
            })
            .Match(_ => Task.CompletedTask, _errorHandler.Send);
    }

    private Task HandleMessage(object command)
    {
        // Replies arriving through the agent are dispatched by type, and any other message is
        // ignored. A source code change only raises VariablesUpdated.
        return command switch
        {
            AddNewVariable addNewVariable => HandleInsertNewVariable(addNewVariable),
            UpdateErrors updateErrors => HandleUpdateErrors(updateErrors),
            Application.Messages.VariableEditorPresenter.RemoveVariable removeVariable => HandleRemoveVariable(removeVariable),
            Infrastructure.Adapters.Messages.SourceCodeChanged sourceCodeChanged => HandleUpdateTitle(),
            _ => Task.CompletedTask
        };
    }

    private Task HandleUpdateTitle()
    {
        RaiseVariablesUpdated();
        return Task.CompletedTask;
    }

    private Task HandleInsertNewVariable(AddNewVariable addNewVariable)
    {
        // Inserting at Count - 1 puts the new row just above the placeholder. For example, with
        // two variables plus the placeholder (Count 3), the new row goes to index 2.
        ViewModel.Variables.Insert(
            ViewModel.Variables.Count - 1,
            VariableViewModelConverter.From(addNewVariable));
        return Task.CompletedTask;
    }

    private Task HandleUpdateErrors(UpdateErrors command)
    {
        UpdateErrors(command.Errors);
        return Task.CompletedTask;
    }

    private Task HandleRemoveVariable(Application.Messages.VariableEditorPresenter.RemoveVariable command)
    {
        if (!_componentUId.HasValue)
        {
            throw new InvalidOperationException();
        }
        // Exactly one row must carry the id: no match leads to the ?? throw, and more than one
        // makes SingleOrDefault throw.
        var variableViewModel = ViewModel
            .Variables
            .OfType<VariableViewModel>()
            .SingleOrDefault(viewModel => viewModel.VariableUId == command.VariableUId)
            ?? throw new InvalidOperationException();

        ViewModel.Variables.Remove(variableViewModel);
        // Errors are reapplied to all remaining rows from the list the command carries.
        UpdateErrors(command.VariableErrors);
        return Task.CompletedTask;
    }

    private void UpdateErrors(IReadOnlyCollection<VariableError> variableErrors)
    {
        // Each row's old errors are cleared before matching ones are set, so a row with no
        // matching error ends up with none.
        foreach (var viewModel in ViewModel.Variables.OfType<VariableViewModel>())
        {
            if (viewModel.HasErrors())
            {
                viewModel.ClearErrors();
            }
            
            foreach (var error in FindErrorForViewModel(variableErrors, viewModel))
            {
                viewModel.SetError(error.PropertyNames, error.Message);
            }
        }
    }

    // IAgent
    public Task Send(object message) => _self.Send(message);

    /// <summary>
    /// Like Send above, Stop and Name delegate to the internal agent, so messages sent to this
    /// presenter run through HandleMessage.
    /// </summary>
    public StopWaiting Stop() => _self.Stop();

    public string Name => _self.Name;

    /// <summary>
    /// Snapshots the view model's hash code, so IsModified reports false until that hash changes.
    /// </summary>
    public void Handle(MarkAsSaved b)
    {
        this._initModification = ViewModel.GetHashCode();
    }

    private void RaiseVariablesUpdated() => VariablesUpdated?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// An error applies to a row when each of its four optional fields is either absent or equal to
    /// the row's value, ignoring case. For example, an error naming only variable "x" matches rows
    /// named "X" of any type, scope and property. An error with all four fields absent matches
    /// every row.
    /// </summary>
    private static IEnumerable<VariableError> FindErrorForViewModel(
        IEnumerable<VariableError> errors,
        VariableViewModel variableViewModel)
    {
        return errors
            .Where(error
                => IsPropertyEquals(error.VariableName, variableViewModel.VariableName, StringComparer.OrdinalIgnoreCase)
                && IsPropertyEquals(error.VariableTypeName, variableViewModel.VariableTypeName, StringComparer.OrdinalIgnoreCase)
                && IsPropertyEquals(error.VariableScope, variableViewModel.VariableScope, StringComparer.OrdinalIgnoreCase)
                && IsPropertyEquals(error.VariableProperty, variableViewModel.VariableProperty, StringComparer.OrdinalIgnoreCase));

        static bool IsPropertyEquals(
            Option<string> propertyValue,
            string viewModelValue,
            StringComparer comparer)
        {
            return propertyValue.Match(value => comparer.Equals(value, viewModelValue), () => true);
        }
    }
}
