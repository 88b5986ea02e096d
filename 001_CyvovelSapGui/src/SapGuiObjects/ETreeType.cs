namespace Cyvovel.SapGui.SapGuiObjects
{
    /// <summary>
    /// Tree kinds as numbered by GuiTree.GetTreeType().
    /// </summary>
    public enum ETreeType
    {
        SimpleTree = 0,
        ListTree = 1,
        ColumnTree = 2
    }
}
