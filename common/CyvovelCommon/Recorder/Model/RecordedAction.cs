namespace CyvovelCommon.Recorder.Model
{
    /// <summary>
    /// A user action the recorder hands to the host (IRecorderLogic.PassEventToQueue). The
    /// technology-specific actions (SAPGuiAction) derive from it.
    /// </summary>
    public abstract class RecordedAction
    {
    }
}
