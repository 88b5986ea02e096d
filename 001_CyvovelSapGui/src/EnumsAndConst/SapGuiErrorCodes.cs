using System.ComponentModel;

namespace Cyvovel.SapGui.EnumsAndConst
{
    /// <summary>
    /// Error ids that the SAP GUI scripting engine raises with GuiSession.Error. Only the ids the
    /// player itself meets are listed; SapGuiSessionListener logs an id without a member through
    /// its catch, with the raw descriptions only.
    /// </summary>
    public enum SapGuiErrorCodes
    {
        [Description("Invalid argument for command")]
        InvalidArgument = 613,

        [Description("The control could not be found by id")]
        ControlNotFoundById = 619
    }
}
