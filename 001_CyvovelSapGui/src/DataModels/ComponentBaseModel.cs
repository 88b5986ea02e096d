using SAPFEWSELib;

namespace Cyvovel.SapGui.DataModels
{
    /// <summary>
    /// Identity and readable description of one SAP GUI component, kept while a recorded step
    /// is built or while components are searched by name.
    /// </summary>
    public class ComponentBaseModel
    {
        public string ComponentId { get; set; }
        public string ComponentName { get; set; }
        public string ComponentType { get; set; }
        public string ComponentSubType { get; set; }
        public string ControlVisualDesc { get; set; }
        public string LabelText { get; set; }
        public string LeftLabelType { get; set; }
        public GuiComponent GuiComponent { get; set; }
    }
}
