namespace Cyvovel.SapGui.PlayerLogic
{
    /// <summary>
    /// Names for the values of ExecutionStageTracker.CurrentStage, so a switch on the current
    /// stage reads as the phase it stands for. Constants, not an enum, because CurrentStage is an
    /// int.
    /// </summary>
    public static class ExecutionStage
    {
        /// <summary>Setup before the per-component handler calls SAP.</summary>
        public const int BeforeAction = ExecutionStageTracker.STAGE_BEFORE_EXECUTION;

        /// <summary>The handler has started the SAP call.</summary>
        public const int ActionExecuted = ExecutionStageTracker.STAGE_EXECUTING_HANDLER;
    }
}
