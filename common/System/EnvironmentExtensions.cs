using System.Diagnostics;

namespace System
{
    /// <summary>
    /// Environment.TickCount64 of newer .NET, which net48 lacks: milliseconds of a monotonic
    /// 64-bit clock that does not wrap after 24.9 days like Environment.TickCount.
    /// </summary>
    internal static class EnvironmentExtensions
    {
        extension(Environment)
        {
            public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));
        }
    }
}
