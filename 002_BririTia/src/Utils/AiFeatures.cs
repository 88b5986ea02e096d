namespace BririTia.Utils
{
    /// <summary>
    /// These are user-facing labels, so changing the wording also changes every place these labels
    /// appear.
    /// </summary>
    public static class AiFeatures
    {
        public const string SetValueToParameter = "Set value to parameter";
        public const string ValidateExpression = "Validate expression";
        public const string GenerateXPathSelector = "Generate XPath selector";
        public const string ExplainXPath = "Explain XPath selector";
        public const string GenerateRegEx = "Generate regular expression";
        public const string ExplainRegEx = "Explain regular expression";
        public const string SnipText = "Snip text value";
        public const string GenerateJavascriptCode = "Generate Javascript code";
        public const string ExplainJavascriptCode = "Explain Javascript code";
        public const string AiPrompt = "AI Prompt";
        public const string SelfHealing = "Self healing";
        /// <summary>
        /// Used only for naming parameters captured by Capture Screen Element.
        /// </summary>
        public const string AutomaticNameToCaptureScreenElementParameter = "Set automatic name to parameter used in Capture Screen Element";
        public const string ExplainElementNotFound = "Explain reason for 'Element not found'";
        public const string AnalyzeFileWithAi = "Analyze file with AI";
        public const string OnRecordSelectorBasedOnAI = "Create selector on Record";
        public const string JavascriptInLocators = "Generate locators with JavaScript";
        public const string FixClickOnElement = "Fix 'Click on element'";
        /// <summary>
        /// The SAP GUI entries are kept apart from the general selector and prompt features.
        /// </summary>
        public const string CreateAISelectorsAsFallbackInSAPGUI = "Create AI selectors as fallback in SAP GUI";
        public const string AiPromptInstructionSupportInSAPGUI = "AI Prompt support in SAP GUI";
        public const string TestRunFailureAnalysis = "Test run failure analysis";
        /// <summary>
        /// Kept separate from AnalyzeScript, which names a different feature.
        /// </summary>
        public const string ConvertManualScriptToLocotaTest = "Convert detailed manual script to Locota test";
        public const string AiTestLevelComparison = "AI test level comparison";
        public const string AnalyzeScript = "Analyze script";
        public const string ExecuteCodeImprovePrompt = "Improve user prompt to generate JavaScript code";
        /// <summary>
        /// The label for the feature the FindScrollbar prompt serves, although its metric tag is
        /// spelled "scroll-detection".
        /// </summary>
        public const string ScrollDetection = "Scroll detection";
        public const string GenerateSapScriptCode = "Generate SAP script code";
    }
}
