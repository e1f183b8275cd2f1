using System.Threading;
using System.Threading.Tasks;
using AddinManagers.LLM.Models;

namespace AddinManagers.LLM.Interfaces
{
    /// <summary>
    /// A language model provider the LLMServiceManager can make active.
    /// </summary>
    public interface ILLMService
    {
        Task<LLMResponse> SendPromptWithContextAsync(LLMRequest request, LLMContext context, CancellationToken cancellationToken = default);
    }
}
