namespace Cyvovel.SapGui.SapGuiObjects
{
    /// <summary>
    /// Selection modes as numbered by GuiTree.GetSelectionMode().
    /// </summary>
    public enum ESelectionModeType
    {
        SingleNode = 0,
        MultipleNodes = 1,
        SingleItem = 2,
        MultipleItems = 3
    }
}
