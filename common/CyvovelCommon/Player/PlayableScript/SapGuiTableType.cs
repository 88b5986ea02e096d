using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CyvovelCommon.Player.PlayableScript
{
    /// <summary>
    /// Kind of table an instruction acts in. The recorder and the player name the same kind
    /// differently, so each kind has one value and several names (the player's name first):
    /// no table (None = Unknown = Undefined = Simple),
    /// GuiTableControl cell (TableSample = SAPTableControl = TableControl),
    /// table inside a modal window (ModalWindows = InnerWindow = InternalWindowJsonTree = TableCoordinateFocus),
    /// table of labels in the main window (GridView = MainWindowDOM = MainWindowTable = ComplicatedTableInWindow0).
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SapGuiTableType
    {
        None = 0,
        Unknown = None,
        Undefined = None,
        Simple = None,

        TableSample,
        SAPTableControl = TableSample,
        TableControl = TableSample,

        ModalWindows,
        InnerWindow = ModalWindows,
        InternalWindowJsonTree = ModalWindows,
        TableCoordinateFocus = ModalWindows,

        GridView,
        MainWindowDOM = GridView,
        MainWindowTable = GridView,
        ComplicatedTableInWindow0 = GridView,

        ThinGridViewDesc,
        SimpleGridView,
        SimpleContainer,
        ApoGrid
    }
}
