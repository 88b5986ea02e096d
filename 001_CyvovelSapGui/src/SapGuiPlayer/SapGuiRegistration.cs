using BririTia.Interfaces;
using BririTia.Services;
using Cyvovel.Infra.Interfaces;
using Cyvovel.Infra.IoC;
using Cyvovel.SapGui.Interfaces;
using Cyvovel.SapGui.PlayerLogic;
using Cyvovel.SapGui.RecorderLogic;
using Cyvovel.SapGui.RecorderLogic.Builders;
using Cyvovel.SapGui.Screenshot;
using Cyvovel.SapGui.UI_Connections;
using Microsoft.Extensions.DependencyInjection;
using PlayerLogic.Interfaces;
using PlayerLogic.Interfaces.Sap;

namespace Cyvovel.SapGui.SapGuiPlayer
{
    /// <summary>
    /// The engine's composition: fills IocContainer with every class the engine resolves or
    /// injects, one shared instance each, together with what the host agent hands in.
    /// </summary>
    public static class SapGuiRegistration
    {
        public static void Register(IRecorderLogic recorderLogic, IInstructionExecuteManager instructionExecuteManager,
            IInstructionVariableHelper instructionVariableHelper, IVariablesStringFormatter variablesStringFormatter)
        {
            IocContainer.Register(services =>
            {
                // These four come from the host and are registered as the given instances; every
                // resolution returns those same objects.
                services.AddSingleton(recorderLogic);
                services.AddSingleton(instructionExecuteManager);
                services.AddSingleton(instructionVariableHelper);
                services.AddSingleton(variablesStringFormatter);

                // GeminiAiService is registered once as itself and both interfaces below resolve
                // through it, so IAiService and IAiPromptService share one instance. Giving each
                // interface its own implementation type would build two separate instances.
                services.AddSingleton<GeminiAiService>();
                services.AddSingleton<IAiService>(provider => provider.GetRequiredService<GeminiAiService>());
                services.AddSingleton<IAiPromptService>(provider => provider.GetRequiredService<GeminiAiService>());

                // Each class is built once on first resolution, so any state it keeps is shared by
                // every instruction that uses it.
                services.AddSingleton<SapGuiHandler>();
                services.AddSingleton<SapGuiGlobalFunctions>();
                services.AddSingleton<ScreenshotManagerForSapGui>();
                services.AddSingleton<SapGuiVariablesBuilder>();
                services.AddSingleton<SapGuiSelectorBuilder>();
                services.AddSingleton<SapGuiInstructionBuilder>();
                services.AddSingleton<SapGuiVKeyActionHandler>();
                services.AddSingleton<SapGuiConnectionHandler>();
                services.AddSingleton<GuiComponentLocatorInTableHelper>();
                services.AddSingleton<GuiComponentLocatorHelper>();
                services.AddSingleton<ComponentPlayingHandlerFactory>();
                services.AddSingleton<HighlightLocators>();
                services.AddSingleton<SapGuiAIPlayer>();
                services.AddSingleton<SapGuiPlaying>();
                // Same forwarding as for GeminiAiService: SapGuiPlaying, ISapGuiPlayer and
                // ISapGuiApplication all give the one SapGuiPlaying instance.
                services.AddSingleton<ISapGuiPlayer>(provider => provider.GetRequiredService<SapGuiPlaying>());
                services.AddSingleton<ISapGuiApplication>(provider => provider.GetRequiredService<SapGuiPlaying>());
            });
        }
    }
}
