namespace Cyvovel.SapGui.EnumsAndConst
{
    /// <summary>
    /// SubType strings of a GuiShell. Callers compare with nameof(GuiSubType.X), so each member
    /// name is exactly the SubType text SAP reports.
    /// </summary>
    public enum GuiSubType
    {
        GridView,
        Tree,
        Toolbar,
        TextEdit,
        Picture,
        BarChart,
        HTMLViewer,
        ApoGrid,
        Calendar,
        Splitter,
        AbapEditor
    }
}
