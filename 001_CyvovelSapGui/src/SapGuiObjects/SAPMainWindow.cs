using System;
using SAPFEWSELib;
using NLog;
using Cyvovel.Infra.Log;
namespace Cyvovel.SapGui.SapGuiObjects
{
    class SAPMainWindow : SAPVComponent
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public bool ButtonbarVisible { get; }
        public bool StatusbarVisible { get; }
        public bool TitlebarVisible { get; }
        public bool ToolbarVisible { get; }

        /// <summary>
        /// A failing read is logged and leaves the remaining properties at their defaults rather
        /// than failing the wrap.
        /// </summary>
        public SAPMainWindow(GuiMainWindow component) : base(component)
        {
            try
            {
                ButtonbarVisible = component.ButtonbarVisible;
                StatusbarVisible = component.StatusbarVisible;
                TitlebarVisible = component.TitlebarVisible;
                ToolbarVisible = component.ToolbarVisible;
                ControlVisualDesc = Text;
            }
            catch (Exception ex)
            {
                logger.Error(LogCyvovelContext.User, $"SAPMainWindow:{ex.ToString()}");
            }
        }
    }
}
