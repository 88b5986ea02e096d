using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Cyvovel.SapGui.Screenshot;
using Cyvovel.SapGui.UI_Connections.ConnectionObjects;
using CyvovelCommon.Player;
using CyvovelCommon.Player.PlayableScript;
using PlayerLogic.WebPlayer;
using PlayerLogic.WebPlayer.WebSelectors;

namespace Cyvovel.SapGui.Interfaces
{
    /// <summary>
    /// What the hosting agent calls on the SAP GUI engine: connect, play instructions, capture
    /// elements, highlight locators and read the current screen.
    /// </summary>
    public interface ISapGuiPlayer
    {
        /// <summary>
        /// parameters may be left out and is then null.
        /// </summary>
        Task<InstructionExecutePluginResult> Execute(PlayableScriptWebInstruction sapInstruction, InstructionConfiguration instructionConfig, CancellationToken token, List<ParameterDetails> parameters = null);

        /// <summary>
        /// Returns the step texts together with the unparsed response they came from; parameters
        /// may be null.
        /// </summary>
        Task<(List<string> Steps, string RawResponse)> ExtractStepsWithAiAsync(PlayableScriptWebInstruction instruction, CancellationToken token, SapScreenshot screenshot, List<ParameterDetails>? parameters = null);

        Task<InstructionExecutePluginResult> ExecuteMultiStepActionWithAI(PlayableScriptWebInstruction webInstruction, InstructionConfiguration instructionConfiguration, List<string> singleStepActions, CancellationToken token);

        /// <summary>
        /// instructionTimeoutMs is in milliseconds.
        /// </summary>
        Task<InstructionExecutePluginResult> ExecuteSapGuiConnection(ConnectionSettings connectionSettings, string exePath, bool isDevMode, CancellationToken token, bool isConnectionVisual, string exePathSapVisually, bool isFullScreen, int instructionTimeoutMs);

        /// <summary>
        /// The token is nullable, so a connect can run with no token at all.
        /// </summary>
        Task<bool> Connect(bool isRunFromAgent, CancellationToken? token);

        bool IsConnectedToSap();

        void CloseApp();

        /// <summary>
        /// Takes an action to run before capture begins and reports whether capture started.
        /// </summary>
        bool StartCapture(Action beforeStartCaptureAction);

        void StopCapture();

        void FocusSapWindow();

        string GetCurrentSapScreenshot();

        string GetCurrentSessionId();

        (string version, int mayorVersion, int buildVersion, bool isSucess) GetSapGuiVersion(string exePath);

        (bool, HighlightElementByLocatorRunResult?) HighlightElementsByLocators(PlayableScriptWebInstruction webInstruction, CancellationToken token);

        (bool, HighlightElementByLocatorRunResult?) HighlightElementsByLocator(PlayableScriptWebInstruction webInstruction, WebSelector webSelector, CancellationToken token);

        /// <summary>
        /// The active window as a JSON string.
        /// </summary>
        string GetActiveWindowJson();
    }
}
