using CyvovelCommon.Recorder.Model;

namespace PlayerLogic.Interfaces
{
    /// <summary>Implemented by the host agent: receives what the recorder records.</summary>
    public interface IRecorderLogic
    {
        /// <summary>A recorded step.</summary>
        void PassEventToQueue(RecordedAction action);

        /// <summary>A pending step text (for example a status bar message); an empty text clears it.</summary>
        void PassEventToTempQueue(string messageTempInstruction);
    }
}
