using SAPFEWSELib;

namespace Cyvovel.SapGui.SapGuiObjects
{
    internal class SAPContextMenu : SAPVComponent
    {
        public SAPContextMenu(GuiContextMenu guiContextMenu) : base(guiContextMenu, true)
        {
            // Empty text falls back to the tooltip for the description; the value is still the
            // trimmed text and may be null.
            if (!string.IsNullOrEmpty(Text))
            {
                ControlVisualDesc = Text;
            }
            else
            {
                ControlVisualDesc = Tooltip;
            }

            ComponentValue = Text?.Trim();
        }
    }
}
