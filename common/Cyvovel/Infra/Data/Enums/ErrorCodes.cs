using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Cyvovel.Infra.Data.Enums
{
    /// <summary>
    /// Error codes the engine returns to the host. Names that stand for the same error share one
    /// value (UnExpectedError = UnexpectedError, ELEMENT_NOT_FOUND = ElementNotFound,
    /// UNSUPPORTED_COMMAND = CommandNotSupported, TABLE_CELL_MISMATCH = TableCellValueMismatch).
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ErrorCodes
    {
        /// <summary>
        /// Members after None take consecutive values, so inserting one in the middle renumbers
        /// every member after it wherever the number is stored. JSON carries the name through
        /// StringEnumConverter.
        /// </summary>
        None = 0,
        UnexpectedError,
        /// <summary>
        /// An alias takes its target's value and numbering continues from there: UnexpectedError
        /// and UnExpectedError are 1, ExceptionThrown is 2. Reading either name of a pair gives the
        /// same value.
        /// </summary>
        UnExpectedError = UnexpectedError,
        ExceptionThrown,
        RunTimeError,
        ReplayingFailed,
        APP_STOP_PLAY,
        ElementNotFound,
        ELEMENT_NOT_FOUND = ElementNotFound,
        ElementNotEnabled,
        ElementNotVisible,
        FIND_ELEMENT_RESULT_TAKE_BEST_GUESS,
        GeneralErrorSearchingForElement,
        ButtonNotFound,
        NoItemWithGivenIndex,
        StatusBarNotFound,
        CommandNotSupported,
        UNSUPPORTED_COMMAND = CommandNotSupported,
        PlatformActionkNotSupported,
        PlatformActionFailed,
        InstructionTypeNotSupportedByGuiComponent,
        TableCellValueMismatch,
        TABLE_CELL_MISMATCH = TableCellValueMismatch,
        TABLE_ROW_NOT_FOUND,
        RowValuesMismatch,
        TableFoundButCellNotFound,
        GridGuiRowNumberIsBiggerThanAmountOfRows,
        RecordedApplicationNotFoundInHost,
        RecordedDataNotFoundInHost,
        TargetInstructionObjectElementFindFailed,
        TargetInstructionObjectValueIsNull,
        CaptureTechnicalError,
        ActualSapMessageNotMatch,
        InvalidArgument,
        InvalidInstruction,
        InstructionUpdated,
        InstructionPlayUnknownError,
        InstructionPlayCancelled,
        TimeoutExpired,
        AIDidntGeneratedAction,
        ExceptionOccurredWhileExecutingInstruction,
        SwitchSessionInvalidInstruction,
        SwitchSessionNotFound,
        SendCommandInvalidInstruction,
        SendCommandExceptionSapGui,
        InvalidTakesCreenshotInstruction,
        FailedTakeScreenShotSapGui,
        CannotConnectSapGui,
        SapGuiNotConnected,
        SapGuiNotExistAtPath,
        InvalidSapguiVersion,
        SapGuiPatchVersion,
        SapGuiScriptingDisable,
        SapGuiRegisteryIssue,
        SapGuiAccessDenied,
        SapGuiConnectionNotDefined,
        ConnectionFromFileInvalidDevMode,
        SapGuiConnectFileNotExist,
        SapShchutExeNotFound,
        SapLogonExeNotFound,
        SapConnectionFailure
    }
}
