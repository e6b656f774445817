/*
 * Drains a channel of online variable readings on a background task and passes them to the update
 * service in batches, until the channel completes. Failures caught by TryCatch go to the error
 * agent.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using AgentModel.Contract;
using EditorModule.Messages.OnlineMode;
using FunctionalProgramming;
using Open.ChannelExtensions;
using StEditor.Application.ApplicationLayer;

namespace StEditor.Infrastructure.Adapters;

internal sealed class OnlineVariableReader(IUpdateOnlineVariableService updateOnlineVariableService, IAgent<Exception> errorHandler) : IOnlineVariableAdapter
{
    private const int BatchSize = 100;
    private readonly IUpdateOnlineVariableService _updateOnlineVariableService = updateOnlineVariableService;
    private readonly IAgent<Exception> _errorHandler = errorHandler;

    public Task StartReadVariables(System.Threading.Channels.Channel<OnlineVariable> channelVariables,
        int delayMs)
    {
        async Task ReadVariablesFromChannel(System.Threading.Channels.Channel<OnlineVariable> channel)
        {
            var variables = new Dictionary<Guid, OnlineVariable>();
            while (await channel.Reader.WaitToReadAsync())
            {
                // A batch holds up to 100 readings, or fewer once delayMs has passed, so slow
                // streams still flush.
                await foreach (var list in channel.Reader.Batch(BatchSize).WithTimeout(delayMs).ReadAllAsync())
                {
                    foreach (var variable in list)
                    {
                        // Within a batch, the last reading per UniqueId wins: three readings of
                        // one variable become one entry with the latest value.
                        variables[variable.UniqueId] = variable;
                    }

                    // The array is new for each batch, so wrapping it without a copy leaves no
                    // other reference to it.
                    await _updateOnlineVariableService.UpdateOnlineVariables(ImmutableCollectionsMarshal.AsImmutableArray<OnlineVariable>([.. variables.Values]));
                    variables.Clear();
                }
            }
        }

        return Task.Run(() =>
            Prelude.TryCatch(() => ReadVariablesFromChannel(channelVariables))
                .MatchError(ex => _errorHandler.Send(ex)));
    }
}
