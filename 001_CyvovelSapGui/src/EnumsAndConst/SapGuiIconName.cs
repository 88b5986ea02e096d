namespace Cyvovel.SapGui.EnumsAndConst
{
    /// <summary>
    /// Standard toolbar icon codes, compared with a control's IconName property to identify a
    /// button.
    /// </summary>
    public class SapGuiIconName
    {
        public const string OkIconName = "B_OKAY";
        public const string CancelIconName = "B_CANC";
        /// <summary>
        /// These two are empty strings, so they only match a control whose IconName is also empty.
        /// </summary>
        public const string ChooseIconName = "";
        public const string CopyIconName = "";
        public const string ChangeIconName = "B_CHNG";
        public const string PrintIconName = "B_PRNT";
        public const string DispIconName = "B_DISP";
        public const string CollLeftIconName = "B_COLL";
        public const string CurrentIconName = "B_VARI";
        public const string DeselectIconName = "B_MRKD";
        public const string SelectIconName = "B_MRKA";
        public const string SortDescIconName = "B_SRTD";
        public const string SortAscIconName = "B_SRTU";
        public const string FilterIconName = "B_FILT";
        public const string LastColIconName = "B_TOTR";
        public const string CollRightIconName = "B_COLR";
        public const string FirstColIconName = "B_TOTL";
        public const string HelpIconName = "F_HELP";
    }
}
