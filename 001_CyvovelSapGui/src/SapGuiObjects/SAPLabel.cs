using System;
using NLog;
using Cyvovel.Infra.Log;
using SAPFEWSELib;
namespace Cyvovel.SapGui.SapGuiObjects
{
    /// <summary>
    /// Describes a label by its text, or by its tooltip or icon when the text isn't usable.
    /// </summary>
    class SAPLabel : SAPVComponent
    {

        public SAPLabel(GuiLabel lb) : base(lb)
        {
            ControlVisualDesc = Text;
            // There are cases on DSD when label grid is returning row number in text
            // like '0' or '11' but tooltip is having value, so need to take it
            if (!string.IsNullOrEmpty(ControlVisualDesc))
            {
                // A purely numeric text, such as a row number, is replaced by the tooltip, but
                // only when a tooltip exists.
                bool isNumeric = int.TryParse(ControlVisualDesc, out int number);
                if (isNumeric == true && !string.IsNullOrEmpty(Tooltip))
                {
                    ControlVisualDesc = Tooltip;
                }
            }
            if (string.IsNullOrEmpty(ControlVisualDesc))
            {
                ControlVisualDesc = Tooltip;
            }
            // get rid of iconic label. 
            if (string.IsNullOrEmpty(ControlVisualDesc) &&
                !string.IsNullOrEmpty(IconName) && IconName != "B_SPCE")
            {
                ControlVisualDesc = "Icon - " + IconName;
            }
            ComponentValue = Text?.Trim();
        }
    }
}
