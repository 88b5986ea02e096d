using System.Threading;

namespace CyvovelCommon
{
    public static class TokenUtils
    {
        /// <summary>Throws OperationCanceledException when the token is cancelled; a missing token never throws.</summary>
        public static void ThrowIfCancellationRequested(CancellationToken? token)
        {
            token?.ThrowIfCancellationRequested();
        }
    }
}
