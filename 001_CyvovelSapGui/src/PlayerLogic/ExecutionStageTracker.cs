using System;

namespace Cyvovel.SapGui.PlayerLogic
{
    /// <summary>
    /// Single source of truth for which phase of a step the engine is in.
    ///
    /// Two phases:
    /// <list type="bullet">
    /// <item><description>STAGE_BEFORE_EXECUTION (1): setup before the per-component handler runs.</description></item>
    /// <item><description>STAGE_EXECUTING_HANDLER (2): the per-component handler is running.</description></item>
    /// </list>
    /// </summary>
    public static class ExecutionStageTracker
    {
        /// <summary>
        /// 0 (after Reset, or before any Set call) means no step phase is active.
        /// </summary>
        public const int STAGE_BEFORE_EXECUTION = 1;
        public const int STAGE_EXECUTING_HANDLER = 2;

        /// <summary>
        /// Static, so one stage is shared by every playback in the process. Volatile makes writes
        /// visible across threads, but the set methods do no compare-and-swap.
        /// </summary>
        private static volatile int _executionStage;

        public static int CurrentStage => _executionStage;

        public static void SetStageBeforeExecution() => _executionStage = STAGE_BEFORE_EXECUTION;

        public static void SetStageExecutingHandler() => _executionStage = STAGE_EXECUTING_HANDLER;

        /// <summary>
        /// Reset to 0 so a previous run's stage state never bleeds into a fresh playback.
        /// </summary>
        public static void Reset() => _executionStage = 0;
    }
}
