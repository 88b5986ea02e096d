namespace Cyvovel.SapGui.EnumsAndConst
{
    /// <summary>
    /// Property names read from screen controls. They are passed as strings, so they must match the
    /// client's property names exactly, including case.
    /// </summary>
    public static class SapGuiProperties
    {
        public const string Id = "Id";
        public const string Name = "Name";
        public const string Type = "Type";
        public const string Text = "Text";
        public const string Value = "Value";
        public const string DefaultToolTip = "DefaultToolTip";
        public const string IconName = "IconName";
        public const string ScreenLeft = "ScreenLeft";
        public const string ScreenTop = "ScreenTop";
        public const string Width = "Width";
        public const string Height = "Height";
        public const string Changeable = "Changeable";
        public const string ContainerType = "ContainerType";
        /// <summary>
        /// Each array is a set of properties read together for one purpose.
        /// StandardPropertiesWithValue is StandardProperties with Value in place of IconName. The
        /// arrays are readonly, but their elements can still be changed by any caller.
        /// </summary>
        public static readonly string[] ForInitTableProperties = new[] { Id, Text, Type, Name, Value, ScreenLeft, ScreenTop, Width };
        public static readonly string[] StandardProperties = new[] { Id, Text, Type, Name, DefaultToolTip, Changeable, ContainerType, IconName };
        public static readonly string[] StandardPropertiesWithValue = new[] { Id, Text, Type, Name, DefaultToolTip, Changeable, ContainerType, Value };
        public static readonly string[] UserAreaProperties = new[] { Id, Type, Name, IconName, ScreenLeft, ScreenTop, Width, Height };
    }
}
