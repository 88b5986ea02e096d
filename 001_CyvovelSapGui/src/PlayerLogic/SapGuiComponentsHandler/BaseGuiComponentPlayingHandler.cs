using System.Threading;
using System.Threading.Tasks;
using CyvovelCommon.Player;
using CyvovelCommon.Player.PlayableScript;
using Cyvovel.SapGui.SapGuiPlayer;
using SAPFEWSELib;
using PlayerLogic.WebPlayer;

namespace Cyvovel.SapGui.PlayerLogic.SapGuiComponentsHandler
{
    /// <summary>
    /// Base for the per-component handlers. Each one claims instructions through CanHandle and runs
    /// them through Handle.
    /// </summary>
    public abstract class BaseGuiComponentPlayingHandler
    {
        protected readonly SapGuiHandler _sapGuiHandler;
        protected readonly SapGuiGlobalFunctions _sapGuiGlobalFunctions;
        public abstract bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction);
        public abstract Task<InstructionExecutePluginResult> Handle(GuiComponent component, PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token);
        public BaseGuiComponentPlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions)
        {
            _sapGuiHandler = sapGuiHandler;
            _sapGuiGlobalFunctions = sapGuiGlobalFunctions;
        }

        /// <summary>
        /// Capture defaults to null, which means "no custom capture". Subclasses override both this
        /// method and Capture together.
        /// </summary>
        public virtual bool CanHandleCustomCaptureLogic(GuiComponent component)
        {
            return false;
        }

        public virtual CaptureElementInstructionPlayerResult Capture(GuiComponent component, PlayableScriptWebInstruction instruction)
        {
            return null;
        }
        /// <summary>
        /// Both stage setters forward to the shared ExecutionStageTracker, so they affect all
        /// handlers and not just this instance.
        /// </summary>
        protected void SetStageExecutingHandler()
        {
            ExecutionStageTracker.SetStageExecutingHandler();
        }

        protected void SetStageBeforeExecution()
        {
            ExecutionStageTracker.SetStageBeforeExecution();
        }
    }
}
