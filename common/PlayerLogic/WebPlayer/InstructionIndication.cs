namespace PlayerLogic.WebPlayer
{
    /// <summary>
    /// A status the host shows next to an instruction while it runs (a resource key such as
    /// "AI.INDICATION.SAP"); an empty indication clears it.
    /// </summary>
    public class InstructionIndication
    {
        public InstructionIndication(string instructionUid, string indication)
        {
            InstructionUid = instructionUid;
            Indication = indication;
        }

        public string InstructionUid { get; }
        public string Indication { get; }
    }
}
