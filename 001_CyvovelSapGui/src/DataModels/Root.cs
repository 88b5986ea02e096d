using System.Collections.Generic;

namespace Cyvovel.SapGui.DataModels
{
    /// <summary>
    /// Top of the JSON returned by GuiSession.GetObjectTree: children[0] is the node of the
    /// requested id.
    /// </summary>
    public class Root
    {
        public List<Child> children { get; set; }
    }

    /// <summary>
    /// One component in the object tree: the requested properties and, for containers, its
    /// children. Leaves may carry no children key.
    /// </summary>
    public class Child
    {
        public Properties properties { get; set; }
        public List<Child> children { get; set; }
    }

    /// <summary>
    /// Properties of a component in the object tree. Only the names that were requested are
    /// present; names are matched case-insensitively when deserialized.
    /// </summary>
    public class Properties
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public string Text { get; set; }
        public string Value { get; set; }
        public string SubType { get; set; }
        public string IconName { get; set; }
        public string DefaultTooltip { get; set; }
        public string Tooltip { get; set; }
        public string Changeable { get; set; }
        public string ContainerType { get; set; }
        public int ScreenLeft { get; set; }
        public int ScreenTop { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
