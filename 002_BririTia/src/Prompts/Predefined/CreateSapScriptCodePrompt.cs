using BririTia.Interfaces;
using BririTia.Models;
using System.Collections.Generic;
using BririTia.Helpers.Localization;

namespace BririTia.Prompts.Predefined
{
    /// <summary>
    /// SAP script generation overrides the default model with gemini-2.5-pro.
    /// </summary>
    public class CreateSapScriptCodePrompt : AiPromptBase
    {
        public override AiRequestType RequestType => AiRequestType.Create_SAP_Script_Code;

        public override string PromptName => "CreateSapScriptCode";

        public override string Model => DefaultModels.GeminiPro;
        
        /// <summary>
        /// 8192 output tokens leave room for generated script code.
        /// </summary>
        public override int MaxTokens => 8192;

        /// <summary>
        /// A new list is built on every read, so changes to it do not persist.
        /// </summary>
        public override List<string> MetricTags => new List<string> { "sapgui", "code-generation", "sap-script" };
    }
}
