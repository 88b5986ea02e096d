namespace Cyvovel.SapGui.EnumsAndConst
{
    /// <summary>
    /// What the "Switch to SAP session" instruction compares to find the target session.
    /// Parsed case-insensitively from the instruction's MatchBy variable.
    /// </summary>
    public enum SapSessionMatchBy
    {
        /// <summary>Title of the session's main window (wnd[0]), compared with a match operator.</summary>
        Title,
        /// <summary>GuiSessionInfo.SessionNumber.</summary>
        SessionNumber,
        /// <summary>GuiSessionInfo.Program.</summary>
        Program,
        /// <summary>GuiSessionInfo.Transaction.</summary>
        Transaction
    }
}
