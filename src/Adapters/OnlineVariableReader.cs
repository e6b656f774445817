/*
 * Reads online variable values from a channel on a background task and hands them to the update
 * service in batches. A batch is cut at 100 values or after delayMs, and duplicates within it are
 * collapsed by UniqueId. Failures go to the error agent.
 */
using EditorModule.Messages.OnlineMode;
using EditorModule.Messages.OnlineMode.Values;
using FunctionalProgramming;
using StEditor.Application.ApplicationLayer;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using AgentModel.Contract;
using Open.ChannelExtensions;

namespace StEditor.Infrastructure.Adapters;

internal sealed class OnlineVariableReader : IOnlineVariableAdapter
{
    private readonly IUpdateOnlineVariableService _updateOnlineVariableService;
    private readonly IAgent<Exception> _errorHandler;
    private const int BatchSize = 100;

    public OnlineVariableReader(IUpdateOnlineVariableService updateOnlineVariableService, IAgent<Exception> errorHandler)
    {
        _updateOnlineVariableService = updateOnlineVariableService;
        _errorHandler = errorHandler;
    }
    
    public Task StartReadVariables(Channel<OnlineVariable> channelVariables, int delayMs, CancellationToken cancellationToken = default) =>
        Task.Run(() => Prelude.TryCatch(
            async () =>
            {
                var variables = new Dictionary<Guid, OnlineVariable>();
                while (!cancellationToken.IsCancellationRequested && await channelVariables.Reader.WaitToReadAsync(cancellationToken))
                {
                    // Runs until the channel is completed, and a partial batch is flushed after
                    // delayMs, so values never wait for 100 to arrive.
                    await foreach (var batch in channelVariables.Reader
                                       .Batch(BatchSize)
                                       .WithTimeout(delayMs)
                                       .ReadAllAsync(cancellationToken))
                    {
                        // Later values overwrite earlier ones for the same id, so reading A=1,
                        // B=2, A=3 sends two values, with A at 3.
                        foreach (var variable in batch)
                            variables[variable.UniqueId] = variable;

                        await _updateOnlineVariableService.UpdateOnlineVariables(ImmutableCollectionsMarshal.AsImmutableArray(variables.Values.ToArray()));

                        // Cleared so that each update holds only the current batch.
                        variables.Clear();
                    }
                }
            })
            .MatchError(ex => _errorHandler.Send(ex)), cancellationToken);
}
