using BririTia.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BririTia.Interfaces
{
    public interface IAiPromptService
    {
        /// <summary>
        /// userMessages may mix text, screenshot and file parts built through AiMessageContent.
        /// </summary>
        Task<AiResponse> AskWithPromptAsync(AiRequestType requestType, List<AiMessageContent> userMessages, string featureName, CancellationToken token);
    }
}
