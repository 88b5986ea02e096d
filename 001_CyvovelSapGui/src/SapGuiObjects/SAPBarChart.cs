using SAPFEWSELib;

namespace Cyvovel.SapGui.SapGuiObjects
{
    /// <summary>
    /// Wraps a bar chart shell. Description and value come from the shell base (sub type and
    /// text).
    /// </summary>
    public class SAPBarChart : SapShell
    {
        public SAPBarChart(GuiBarChart barChart) : base(barChart as GuiShell, null)
        {
        }
    }
}
