namespace CyvovelCommon.Player
{
    /// <summary>
    /// A remark on an instruction that passed (for example a table value or a status bar message
    /// that differs from the recording). Made by the SAP checkers, shown by the host.
    /// </summary>
    public class InstructionWarning
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
    }
}
