namespace BririTia.Interfaces
{
    /// <summary>
    /// What a request to the model is for. The engine checks the name for "TABLE", so the names matter.
    /// </summary>
    public enum AiRequestType
    {
        SapCreateAiSelectorAsFallback,
        SapCreateAiSelectorAsFallbackShell,
        SapCreateAiSelectorAsFallbackShellCapture,
        SapGuiCaptureTable,
        SapGuiCaptureUniversal,
        SapGuiTableExecution,
        SapGuiExecutionAnalysis,
        SapGuiTableDetection,
        GuiShellRowIdentifierPrompt,
        Create_SAP_Script_Code,
        Detect_Scroll_Needed,
        Failure_Analysis_Expression_Help,
        Failure_Analysis_Router,
        Failure_Analysis_Solution_Builder,
        Failure_Analysis_System,
        Failure_Analysis_What_Next,
        Find_Scrollbar,
        Generate_Actions_From_Prompt_SapGui,
        Generate_Instructions_After_Review,
        Review_Script_Best_Practices,
        Suggest_User_Action_Alternatives,
        User_Action_To_Playwright_Action,
        Extract_Value_From_Screenshot,
        Validate_Screenshot
    }
}
