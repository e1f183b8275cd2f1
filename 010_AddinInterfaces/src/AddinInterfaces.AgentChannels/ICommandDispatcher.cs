using System;
using System.Threading;
using System.Threading.Tasks;
using AddinInterfaces.AgentChannels.Models;

namespace AddinInterfaces.AgentChannels
{
    /// <summary>
    /// Runs an agent request's command and answers with its terminal envelope; progress envelopes
    /// go to onProgress as the command reports them.
    /// </summary>
    public interface ICommandDispatcher
    {
        Task<AgentCommandResponse> Execute(AgentCommandRequest request, CommandOrigin origin,
            Action<AgentCommandResponse> onProgress, CancellationToken cancellationToken);
    }
}
