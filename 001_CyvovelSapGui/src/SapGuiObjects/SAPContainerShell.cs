using SAPFEWSELib;

namespace Cyvovel.SapGui.SapGuiObjects
{
    internal class SAPContainerShell : SAPVComponent
    {
        public string AccDescription { get; }
        /// <summary>
        /// componentType is passed to the base, where it takes priority over the COM Type.
        /// </summary>
        public SAPContainerShell(GuiContainerShell containerShell, string componentType = null) : base(containerShell, true, componentType)
        {
            AccDescription = containerShell.AccDescription;
        }
    }
}
