using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AddinManagers.LLM.Interfaces
{
    /// <summary>
    /// Fetches prompt templates by name from the prompt service and fills in their variables.
    /// </summary>
    public interface ILangFusePromptService
    {
        Task<string> GetPromptAsync(string promptName, Dictionary<string, string> variables = null, string version = null,
            CancellationToken cancellationToken = default);

        Task<bool> ValidateConfigurationAsync();
    }
}
