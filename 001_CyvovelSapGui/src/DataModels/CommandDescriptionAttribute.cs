using System;

namespace Cyvovel.SapGui.DataModels
{
    /// <summary>
    /// Step texts of a recordable SAP GUI action, placed on the members of the SapGuiCommands
    /// enums and read by SapGuiVariablesBuilder. Description is the text for a control on its
    /// own, CellDescription the text inside a grid or table cell, OtherDescription a third
    /// variant. UseSelectedValue marks actions whose value comes from the command array at
    /// LocationForUseCommandArray.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class CommandDescriptionAttribute : Attribute
    {
        public string Description { get; set; } = "";
        public string CellDescription { get; set; } = "";
        public string OtherDescription { get; set; } = "";
        public bool UseSelectedValue { get; set; }
        public int LocationForUseCommandArray { get; set; }

        public CommandDescriptionAttribute()
        {
        }

        public CommandDescriptionAttribute(string description)
        {
            Description = description;
        }
    }
}
