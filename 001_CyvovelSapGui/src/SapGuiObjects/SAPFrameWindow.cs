using System;
using Cyvovel.Infra.IoC;
using Cyvovel.SapGui.SapGuiPlayer;
using SAPFEWSELib;

// ReSharper disable AssignNullToNotNullAttribute

namespace Cyvovel.SapGui.SapGuiObjects
{
    /// <summary>
    /// Keeps a snapshot of the element holding system focus when the window is wrapped, so a step
    /// can name it.
    /// </summary>
    public class SAPFrameWindow : SAPVComponent
    {
        private SapGuiHandler _sapGuiHandler;
        public string SystemFocusId { get; }
        public string SystemFocusType { get; }
        public string SystemFocusName { get; }
        public string SystemFocusText { get; }
        public SAPComponent SystemFocusParent { get; }

        public SAPFrameWindow(GuiFrameWindow guiFrameWindow, string componentType = null) : base(guiFrameWindow, true, componentType)
        {
            _sapGuiHandler = IocContainer.Resolve<SapGuiHandler>();
            // With no focused element all SystemFocus fields stay null.
            if (guiFrameWindow.SystemFocus != null)
            {
                SystemFocusId = guiFrameWindow.SystemFocus.Id;
                SystemFocusType = guiFrameWindow.SystemFocus.Type;
                SystemFocusName = guiFrameWindow.SystemFocus.Name;
                SystemFocusText = guiFrameWindow.SystemFocus.Text;

                if (guiFrameWindow.SystemFocus.Parent != null)
                {
                    // A focused element inside a table control gets the handler's shared table
                    // wrapper as parent, unless the focused element is itself the table. Other
                    // parents leave SystemFocusParent null.
                    if (guiFrameWindow.SystemFocus.Parent is GuiTableControl guiTableControl && !((object)guiFrameWindow.SystemFocus is GuiTableControl))
                    {
                        SystemFocusParent = _sapGuiHandler.GetOrCreateTableControl(guiTableControl);
                    }
                }
            }
        }
    }
}
