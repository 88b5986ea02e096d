using NLog;
using Cyvovel.Infra.Log;
using SAPFEWSELib;
using System;

namespace Cyvovel.SapGui.SapGuiObjects
{
    internal class SAPContainer : SAPVComponent
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public GuiComponentCollection Children { get; }

        /// <summary>
        /// Children stays null when the component is null or reading it fails; the failure is only
        /// logged.
        /// </summary>
        public SAPContainer(GuiContainer component) : base(component, true)
        {
            try
            {
                if (component != null)
                    Children = component.Children;
            }
            catch (Exception e)
            {
                logger.Error(LogCyvovelContext.SapGui, $"SAPContainer:{e}");
            }
        }
    }
}
