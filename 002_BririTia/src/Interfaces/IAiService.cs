using BririTia.Models;
using System.Threading;
using System.Threading.Tasks;

namespace BririTia.Interfaces
{
    public interface IAiService
    {
        Task<AiResponse> AnalyzeFileAsync(AiFileRequest request, CancellationToken token);
    }
}
