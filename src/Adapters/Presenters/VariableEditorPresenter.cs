/*
 * Keeps the variable table in a view model that always ends with one empty placeholder row, and
 * turns user edits into add, change and remove requests sent through a sequential dispatcher to
 * the application services. Each request carries the presenter's own agent, and that agent's
 * handler applies AddNewVariable, RemoveVariable, UpdateErrors and SourceCodeChanged messages back
 * to the table. Initialize must run first to set the component id; until then every user action
 * throws InvalidOperationException, which goes to the error handler. Unsaved changes are detected
 * by comparing the view model's hash with a snapshot taken on MarkAsSaved.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using AvaloniaEdit.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FunctionalProgramming;
using StEditor.Application.ApplicationLayer;
using StEditor.Application.BoundaryObjects;
using StEditor.Application.Domain.ProgramCode;
using StEditor.Application.Messages;
using StEditor.Application.Messages.StEditorPresenter;
using StEditor.Application.Messages.VariableEditorPresenter;
using StEditor.Infrastructure.Adapters.Messages.SourceCodeChangesAggregator;
using StEditor.Infrastructure.Adapters.ViewModels;
using AgentModel;
using AgentModel.Contract;
using AgentModel.Implementations;

namespace StEditor.Infrastructure.Adapters.Presenters
{
	internal sealed class VariableEditorPresenter : ObservableObject, IAgent
	{
		/// <summary>
		/// Hash of the view model taken when the table is initialised and at each MarkAsSaved;
		/// IsModified compares against it.
		/// </summary>
		private int _initModification;

		/// <summary>
		/// Queues incoming messages and handles them one at a time; Send, Stop and Name pass
		/// through to it so the presenter itself works as an IAgent.
		/// </summary>
		private readonly IAgent _self;
		private readonly IAddNewVariableService _addNewVariableService;
		private readonly IChangeVariableService _changeVariableService;
		private readonly IRemoveVariableService _removeVariableService;
		private readonly IAgent<Exception> _errorHandler;
		private readonly ISequentiallyMessageDispatcher _viewMessageDispatcher;

		/// <summary>
		/// Null until Initialize; user actions and RemoveVariable handling check it before building
		/// messages.
		/// </summary>
		private Guid? _componentUId;

		public event EventHandler? VariablesUpdated;

		public VariableEditorViewModel ViewModel { get; }

		public IAsyncRelayCommand CellEditEndedCommand { get; }

		public IAsyncRelayCommand RemoveVariableCommand { get; }

		public VariableEditorPresenter()
		{
		}

		public VariableEditorPresenter(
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
			// FromCurrentSynchronizationContext ties message handling to the constructing thread's
			// context, so the handlers can change the view model there; it throws if no
			// synchronization context is current.
			_self = Agent.Start(Agent.NameFromType(this), HandleMessage, errorHandler.Send, null, TaskScheduler.FromCurrentSynchronizationContext(), false);

			// Choices for the scope and property columns, one per enum value, converted for
			// display.
			var scopeSource = Enum.GetValues<VariableScopeEnum>()
				.Select(VariableConverter.ConvertFrom)
				.ToArray()
				.ToImmutableList();

			var propertySource = Enum.GetValues<VariablePropertyEnum>()
				.Select(VariableConverter.ConvertFrom)
				.ToArray()
				.ToImmutableList();

			ViewModel = new(scopeSource, propertySource);
			CellEditEndedCommand = new AsyncRelayCommand<DataGridCellEditEndedEventArgs>(OnCellEditEnded);
			// Disabled when nothing is selected (index -1) and on the last row, the placeholder;
			// with 3 variables plus the placeholder, Count is 4 and only rows 0 to 2 enable
			// removal.
			RemoveVariableCommand = new DataGridRelayCommand(new AsyncRelayCommand(OnRemoveVariable, () => ViewModel.SelectedRowIndex >= 0 && ViewModel.SelectedRowIndex < ViewModel.Variables.Count - 1));
			ViewModel.PropertyChanged += (_, _) => RemoveVariableCommand.NotifyCanExecuteChanged();

			// Requests sent through the dispatcher reach the matching service through the Handle
			// overloads below.
			viewMessageDispatcher.RegisterHandler<ChangeVariableByUId>(Handle);
			viewMessageDispatcher.RegisterHandler<RemoveVariableByUId>(Handle);
			viewMessageDispatcher.RegisterHandler<AddNewVariableByComponentUId>(Handle);
		}

		/// <summary>
		/// Replaces the whole table: the real rows first, then the placeholder, which must stay
		/// last because inserts use Count - 1 and removal excludes the last index.
		/// </summary>
		internal void Initialize(
			Guid componentUId, 
			IImmutableList<VariableData> variables, 
			IImmutableList<string> typeNames,
			IReadOnlyCollection<VariableError> errors)
		{
			_componentUId = componentUId;
			ViewModel.Variables.Clear();
			ViewModel.Variables.AddRange(variables.Select(VariableViewModel.From));
			ViewModel.Variables.Add(EmptyVariableViewModel.Instance);
			ViewModel.VariableTypeSnippets = typeNames;
			UpdateErrors(errors);
			_initModification = ViewModel.GetHashCode();
		}

		private Task Handle(AddNewVariableByComponentUId m) =>
			_addNewVariableService.Handle(m);

		private Task Handle(RemoveVariableByUId m) =>
			_removeVariableService.Handle(m);

		private Task Handle(ChangeVariableByUId m) =>
			_changeVariableService.Handle(m);

		/// <summary>
		/// Any exception, including a missing component id, is passed to the error handler instead
		/// of escaping to the caller.
		/// </summary>
		public Task OnAddNewVariable()
			=> Prelude.TryCatch(()
					=>
				{
					if (_componentUId is null)
					{
						throw new InvalidOperationException();
					}

					return _viewMessageDispatcher.Send(new AddNewVariableByComponentUId(_componentUId.Value, _self));
				})
				.Match(_ => Task.CompletedTask,
					   _errorHandler.Send);

		/// <summary>
		/// True whenever the view model's current hash differs from the saved snapshot, so it
		/// depends on what VariableEditorViewModel.GetHashCode covers.
		/// </summary>
		public bool IsModified()
			=> _initModification != ViewModel.GetHashCode();

		private Task OnCellEditEnded(DataGridCellEditEndedEventArgs? e)
			=> Prelude.TryCatch(async ()
					=>
				{
					if (_componentUId is null)
					{
						throw new InvalidOperationException();
					}

					// Null event args, or a row whose DataContext is not a VariableViewModel,
					// throws and is reported to the error handler.
					var variableViewModel = e?.Row.DataContext as VariableViewModel ?? throw new InvalidOperationException();
					// Deferred LINQ query: it is evaluated only when the receiver enumerates it,
					// so it reflects the rows' error state at that moment, not when the message
					// was built.
					var selectedVariablesUIds = ViewModel.Variables.OfType<VariableViewModel>().Where(item => item.HasErrors()).Select(item => item.VariableUId);
					await _viewMessageDispatcher.Send(new ChangeVariableByUId(variableViewModel.VariableUId,
						_componentUId.Value,
						variableViewModel.OrdinalNumber,
						variableViewModel.VariableName,
						variableViewModel.VariableScope,
						variableViewModel.VariableTypeName,
						variableViewModel.DefaultValue,
						variableViewModel.VariableProperty,
						variableViewModel.Comment,
						selectedVariablesUIds,
						_self));
				}).Match(_ => Task.CompletedTask,
					_errorHandler.Send);


		private Task OnRemoveVariable()
			=> Prelude.TryCatch(async ()
					=>
				{
					if (_componentUId is null)
					{
						throw new InvalidOperationException();
					}

					var selectedIndex = ViewModel.SelectedRowIndex;
					// Rejects a stale or missing selection before indexing into the list.
					if (selectedIndex < 0 || selectedIndex >= ViewModel.Variables.Count)
					{
						throw new InvalidOperationException();
					}

					// Rows that are not VariableViewModel, such as the placeholder, are skipped
					// without sending anything.
					if (ViewModel.Variables[selectedIndex] is not VariableViewModel variable)
					{
						return;
					}

					await _viewMessageDispatcher.Send(new RemoveVariableByUId(variable.VariableUId, _componentUId.Value, _self));

				}).Match(_ => Task.CompletedTask,
					_errorHandler.Send);

		/// <summary>
		/// Runs on the agent's scheduler; message types not listed here complete without any
		/// effect. Every handled reply notifies VariablesUpdated subscribers.
		/// </summary>
		private Task HandleMessage(object command)
			=> (command switch
			{
				AddNewVariable c => HandleInsertNewVariable(c),
				UpdateErrors c => HandleUpdateErrors(c),
				RemoveVariable c => HandleRemoveVariable(c),
				SourceCodeChanged => HandleUpdateTitle(),
				_ => Task.CompletedTask
			}).Then(RaiseVariablesUpdated);

		/// <summary>
		/// A source change leaves the table unchanged and only notifies VariablesUpdated
		/// subscribers.
		/// </summary>
		private Task HandleUpdateTitle()
		{
			RaiseVariablesUpdated();
			return Task.CompletedTask;
		}

		private Task HandleInsertNewVariable(global::StEditor.Application.Messages.VariableEditorPresenter.AddNewVariable addNewVariable)
		{
			// Inserting at Count - 1 keeps the placeholder last; with 2 variables plus the
			// placeholder, Count is 3 and the new row goes to index 2.
			ViewModel.Variables.Insert(ViewModel.Variables.Count - 1, VariableViewModelConverter.From(addNewVariable));
			return Task.CompletedTask;
		}

		private Task HandleUpdateErrors(UpdateErrors command)
		{
			UpdateErrors(command.Errors);
			return Task.CompletedTask;
		}

		private Task HandleRemoveVariable(RemoveVariable command)
		{
			if (_componentUId is null)
			{
				throw new InvalidOperationException();
			}

			// SingleOrDefault throws when the id is missing and also when two rows share it, so
			// both cases end with an exception from the handler.
			var variableViewModel = ViewModel.Variables.OfType<VariableViewModel>()
						.SingleOrDefault(viewModel => viewModel.VariableUId == command.VariableUId)
					?? throw new InvalidOperationException();

			ViewModel.Variables.Remove(variableViewModel);
			UpdateErrors(command.VariableErrors);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Every real row is cleared and then given only the errors that match it now, so rows
		/// missing from the new list end up with no errors.
		/// </summary>
		private void UpdateErrors(IReadOnlyCollection<VariableError> variableErrors)
		{
			foreach (var variableViewModel in ViewModel.Variables.OfType<VariableViewModel>())
			{
				if (variableViewModel.HasErrors())
				{
					variableViewModel.ClearErrors();
				}

				foreach (var variableError in FindErrorForViewModel(variableErrors, variableViewModel))
				{
					variableViewModel.SetError(variableError.PropertyNames, variableError.Message);
				}
			}
		}

		/// <summary>
		/// An error matches a row when every property it specifies equals the row's value, ignoring
		/// case; an error naming "X" with no type matches rows named "x" of any type.
		/// </summary>
		private static IEnumerable<VariableError> FindErrorForViewModel(IEnumerable<VariableError> errors,
			VariableViewModel variableViewModel) =>
			errors.Where(error => IsPropertyEquals(error.VariableName, variableViewModel.VariableName, StringComparer.OrdinalIgnoreCase)
								  && IsPropertyEquals(error.VariableTypeName, variableViewModel.VariableTypeName, StringComparer.OrdinalIgnoreCase)
								  && IsPropertyEquals(error.VariableScope, variableViewModel.VariableScope, StringComparer.OrdinalIgnoreCase)
								  && IsPropertyEquals(error.VariableProperty, variableViewModel.VariableProperty, StringComparer.OrdinalIgnoreCase));

		/// <summary>
		/// An empty Option places no condition on this property, so it always matches.
		/// </summary>
		private static bool IsPropertyEquals(Option<string> propertyValue, string? viewModelValue, StringComparer comparer)
			=> propertyValue.Match(value => comparer.Equals(value, viewModelValue), () => true);

		public Task Send(object message)
			=> _self.Send(message);

		public StopWaiting Stop()
			=> _self.Stop();

		public string Name
			=> _self.Name;

		/// <summary>
		/// Stores the current hash as the saved state, so IsModified returns false until the view
		/// model changes again.
		/// </summary>
		public void Handle(MarkAsSaved _)
		{
			_initModification = ViewModel.GetHashCode();
		}

		private void RaiseVariablesUpdated()
		{
			VariablesUpdated?.Invoke(this, EventArgs.Empty);
		}
	}
}
