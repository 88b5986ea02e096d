using Cyvovel.SapGui.Listeners;
using NLog;
using Cyvovel.SapGui.RecorderLogic.Builders;
using Cyvovel.SapGui.Screenshot;
using Cyvovel.SapGui.SapGuiPlayer;
using Cyvovel.SapGui.SapGuiObjects;
using CyvovelCommon;
using SAPFEWSELib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cyvovel.SapGui.UI_Connections.ConnectionObjects;
using Cyvovel.SapGui.EnumsAndConst;
using CyvovelCommon.Player.PlayableScript;
using SapROTWr;
using Microsoft.Win32;
using Cyvovel.Infra;
using Cyvovel.Infra.Log;

namespace Cyvovel.SapGui.UI_Connections
{
    /// <summary>
    /// Connects the recorder and player to SAP GUI. It reuses an open session with matching login
    /// details, and otherwise opens SAP GUI from the command line or the logon screen. Every
    /// successful path sets the handler's application, connection, session and screen DPI, then
    /// rebuilds the event listeners.
    /// </summary>
    public class SapGuiConnectionHandler
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private SapGuiHandler sapGuiHandler;
        private SapGuiInstructionBuilder instructionBuilder;
        private SapGuiGlobalFunctions sapGuiGlobalFunctions;
        private ScreenshotManagerForSapGui screenshotManager;

        private const int OpenSAPLogonDelayMilliseconds = 4000;
        private const int SapSessionReadyPollMilliseconds = 1000;
        private const int SapSessionAppearTimeoutShareOfInstructionTimeout = 3;
        private const int SapSessionAppearMinimumTimeoutMilliseconds = 10000;

        internal SapScreenshot sapLogonCapture;

        private const int TestToolModeValue = 1;
        private List<SapGuiSessionInfo> currentSession;

        // SAP Logon expects field name ids -  RSYST-..  
        private const string ClientFieldName = "RSYST-MANDT";
        private const string UserFieldName = "RSYST-BNAME";
        private const string PasswordFieldName = "RSYST-BCODE";
        private const string LanguageFieldName = "RSYST-LANGU";

        /// <summary>
        /// The DPI is cached together with the handle it was read for. A different handle, or a
        /// cached DPI of 0, always triggers a fresh read.
        /// </summary>
        private int _cachedDpi;
        private IntPtr _cachedHwnd;

        [DllImport("user32.dll")]
        private static extern int GetDpiForWindow(IntPtr hwnd);

        public SapGuiConnectionHandler(SapGuiHandler _sapGuiHandler,
            SapGuiInstructionBuilder _instructionBuilder,
            SapGuiGlobalFunctions _sapGuiGlobalFunctions,
            ScreenshotManagerForSapGui _screenshotManager)
        {
            sapGuiHandler = _sapGuiHandler;
            instructionBuilder = _instructionBuilder;
            sapGuiGlobalFunctions = _sapGuiGlobalFunctions;
            screenshotManager = _screenshotManager;
            _cachedHwnd = IntPtr.Zero;            
        }

        /// <summary>
        /// Only reports whether a reachable session already exists. It never opens one, so anything
        /// other than an existing session gives FAILED.
        /// </summary>
        public SapGuiConnectionStatus Connect(
            bool isRunFromAgent,
            CancellationToken? token = null,
            bool? isFullScreen = false)
            
        {
            var (isSessionAlreadyConnected, isSameLoginDetails) = CheckAlreadyConnected();
            if (isSessionAlreadyConnected)
            {
                return SapGuiConnectionStatus.OK;
            }

            // Cancellation is checked only after the already-connected check, so an existing
            // session is reported OK even when the token is cancelled.
            TokenUtils.ThrowIfCancellationRequested(token);

            return SapGuiConnectionStatus.FAILED;
        }

        public void CloseConnection()
        {
            try
            {
                // Checked first, so no COM call is made while a connect is still waiting for SAP
                // GUI.
                if (SkipBecauseSessionIsNotReachable("Closing the whole SAP GUI connection"))
                {
                    return;
                }

                if (sapGuiHandler.GuiSession != null && sapGuiHandler.GuiConnection != null && sapGuiHandler.GuiApplication != null)
                {
                    logger.Info(LogCyvovelContext.SapGui, "Closing the whole SAP GUI connection - every session on it will be terminated");
                    // All sessions are marked as closed by us before the connection is closed, so
                    // their closing is not taken for an unexpected end.
                    sapGuiHandler.MarkAllSessionsClosedByUs();
                    sapGuiHandler.GuiConnection.CloseConnection();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.SapGui);
            }
        }

        //Fail-fast guard for close actions: while a connect is still waiting for SAP GUI to answer, the session cannot be reached, so closing the
        //connection or session is skipped up front.
        private bool SkipBecauseSessionIsNotReachable(string action)
        {
            if (sapGuiHandler.IsConnectInProgress == false)
            {
                return false;
            }

            logger.Warn(LogCyvovelContext.SapGui, action + " skipped: a connect to SAP GUI is still waiting for SAP GUI to respond, so the session cannot be reached");
            return true;
        }


        public void CloseSession()
        {
            try
            {
                if (SkipBecauseSessionIsNotReachable("Closing SAP GUI session"))
                {
                    return;
                }

                if (sapGuiHandler.GuiSession != null && sapGuiHandler.GuiConnection != null && sapGuiHandler.GuiApplication != null)
                {
                    var currentSessionId = this.sapGuiHandler.GuiSession.Id;
                    logger.Info(LogCyvovelContext.SapGui, "Closing SAP GUI session " + currentSessionId);
                    //Remember the id before CloseSession so the session is known as closed by us.
                    sapGuiHandler.MarkSessionClosedByUs(currentSessionId);
                    sapGuiHandler.GuiConnection.CloseSession(currentSessionId);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.SapGui);
            }
        }

        /// <summary>
        /// Wraps the real connect so that IsConnectInProgress is always reset in the finally block,
        /// even when the connect throws or is cancelled.
        /// </summary>
        public async Task<(SapGuiConnectionStatus, string)> ConnectByConnectionInstruction(
            ConnectionSettings connectionSettings,
            CancellationToken token,
            bool isVisualConnection,
            bool isFullScreen,
            int instructionTimeoutMs)
        {
            //Reset the sessions-we-closed list and mark a connect as in progress around the whole connect, so a close action fails fast while
            //SAP GUI has not answered.
            sapGuiHandler.ClearSessionsClosedByUs();
            // The flag is set after the closed-sessions list is cleared. A close action seen
            // during the connect is then recorded against a fresh list.
            sapGuiHandler.IsConnectInProgress = true;
            try
            {
                return await ConnectByConnectionInstructionInternal(connectionSettings, token, isVisualConnection, isFullScreen, instructionTimeoutMs);
            }
            finally
            {
                sapGuiHandler.IsConnectInProgress = false;
            }
        }


        /// <summary>
        /// The order matters. Scripting must be enabled, then a session with the same details is
        /// reused, then an open session is matched, then the visual logon or the command line is
        /// tried. The command line runs only after both StartSapLogon registry values pass.
        /// </summary>
        private async Task<(SapGuiConnectionStatus, string)> ConnectByConnectionInstructionInternal(
            ConnectionSettings connectionSettings,
            CancellationToken token,
            bool isVisualConnection,
            bool isFullScreen,
            int instructionTimeoutMs)
        {
            // When user scripting is switched off in the registry, no scripting call can work, so
            // the connect stops before touching SAP GUI.
            if (CheckRegistryEnableValue(@"Software\SAP\SAPGUI Front\SAP Frontend Server\Security", "UserScripting") == false)
            {
                logger.Info(LogCyvovelContext.SapGui, "failed connect to sap - enable scripting setting = false");
                return (SapGuiConnectionStatus.FAILED_SCRIPTING_DISABLE, "");
            }

            logger.Info(LogCyvovelContext.SapGui, $"Try connect to SAP GUI. SID:{connectionSettings.SID} client:{connectionSettings.Client} user:{connectionSettings.User} exe path:{connectionSettings.ExePath} ExePathSapVisually{connectionSettings.ExePathSapVisually}");

            var (isSessionAlreadyConnected, isSameLoginDetails) = CheckAlreadyConnected(connectionSettings);
            if (isSessionAlreadyConnected)
            {
                // The session is connected, but to another SID. It is marked as closed by us
                // before CloseSession and then replaced by the connect below.
                if (isSameLoginDetails == false)
                {
                    sapGuiHandler.MarkSessionClosedByUs(sapGuiHandler.GuiSession.Id);
                    sapGuiHandler.GuiConnection.CloseSession(sapGuiHandler.GuiSession.Id);
                }
                else
                {
                    return (SapGuiConnectionStatus.OK, "");
                }
            }

            // An already open session with equal settings is taken over before anything new is
            // started. This avoids a second logon to the same system.
            var connectCurrentStatus = await ConnectCurrentSession(connectionSettings);
            if (connectCurrentStatus == SapGuiConnectionStatus.OK)
            {
                return (SapGuiConnectionStatus.OK, "");
            }

            if (isVisualConnection)
            {
                return await OpenAndConnectByVisual(connectionSettings, isFullScreen);
            }

            // Both the native and the WOW6432Node key are checked. A "0" in either one blocks the
            // command-line start.
            if (CheckRegistryEnableValue(@"Software\SAP", "StartSapLogon") == false)
            {
                logger.Info(LogCyvovelContext.SapGui, "failed connect to sap - Start Sap Logon setting = false");
                return (SapGuiConnectionStatus.FAILED_REGISTERY_ISSUE, "");
            }

            if (CheckRegistryEnableValue(@"Software\WOW6432Node\SAP\SAPGUI", "StartSapLogon") == false)
            {
                logger.Info(LogCyvovelContext.SapGui, "failed connect to sap - Start Sap Logon setting = false");
                return (SapGuiConnectionStatus.FAILED_REGISTERY_ISSUE, "");
            }

            // SNC only changes the log here. The command below is built the same way either way.
            if (CheckSNCEnabled())
            {
                logger.Info(LogCyvovelContext.SapGui, "SAP GUI is configured with SNC (SSO)");
            }

            return await OpenByCommandAndConnect(connectionSettings, token, isFullScreen, instructionTimeoutMs);
        }

        /// <summary>
        /// Without settings, any reachable session counts as connected with the same details. With
        /// settings, the result is (true, false) only when a SID was recorded before and it
        /// differs. A session that fails IsEqualTo under the same SID gives (false, false), so the
        /// caller goes on to look for or open another session.
        /// </summary>
        public (bool isSessionAlreadyConnected, bool isSameLoginDetails) CheckAlreadyConnected(ConnectionSettings? connectionSettings = null)
        {
            if (sapGuiHandler.GuiSession != null && sapGuiHandler.GuiConnection != null && sapGuiHandler.GuiApplication != null)
            {
                //Reading Busy fails on a session that can no longer be reached; such a session does not count as connected.
                try
                {
                    // The value is discarded. The read only proves that the session still answers,
                    // and it throws when the session cannot be reached.
                    _ = sapGuiHandler.GuiSession.Busy;

                    if (connectionSettings == null)
                    {
                        logger.Info(LogCyvovelContext.SapGui, "Already connected to sessionId" + sapGuiHandler.GuiSession.Id);
                        return (true, true);
                    }

                    if (connectionSettings.IsEqualTo(sapGuiHandler.GuiSession))
                    {
                        logger.Info(LogCyvovelContext.SapGui, "Already connected with the same login details. sessionId" + sapGuiHandler.GuiSession.Id);
                        return (true, true);
                    }

                    // An empty LastConnectionSID means no SID was recorded yet, so no session is
                    // reported for closing.
                    if (sapGuiHandler.LastConnectionSID != "" && connectionSettings.SID != sapGuiHandler.LastConnectionSID)
                    {
                        logger.Info(LogCyvovelContext.SapGui, "Session to close " + sapGuiHandler.GuiSession.Id);
                        return (true, false);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, LogCyvovelContext.SapGui);
                }
            }

            return (false, false);
        }

        /// <summary>
        /// Tries the connector first and falls back to the SAP GUI entry in the running object
        /// table. Returns null when both fail, and never throws.
        /// </summary>
        private async Task<GuiApplication?> GetGuiApplication(CancellationToken token = default)
        {
            try
            {
                string outputMessage = "";
                var vbScriptResult = SolsaZaConnector.Connector.Connect(ref outputMessage);
                if (!string.IsNullOrEmpty(outputMessage))
                {
                    // The output message is logged as an error only when the connector gave no
                    // application. Otherwise it is logged as info.
                    if (vbScriptResult == null)
                    {
                        logger.Error(LogCyvovelContext.SapGui, outputMessage);
                    }
                    else
                    {
                        logger.Info(LogCyvovelContext.SapGui, outputMessage);
                    }
                }

                if (vbScriptResult != null)
                {
                    return vbScriptResult;
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogCyvovelContext.SapGui, "Error in VB Code " + ex.Message);
            }

            CSapROTWrapper sapROTWr = new CSapROTWrapper();
            try
            {
                object sapGuiRot = sapROTWr.GetROTEntry("SAPGUI");
                // The ROT entry is late bound, so GetScriptingEngine is called through reflection.
                // A failure inside it arrives wrapped in a TargetInvocationException and is caught
                // below.
                object engine = sapGuiRot.GetType().InvokeMember("GetScriptingEngine", BindingFlags.InvokeMethod, null, sapGuiRot, null);
                return (GuiApplication)engine;
            }
            catch (Exception ex)
            {
                logger.Error(LogCyvovelContext.SapGui, "Error in C# Code " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// The last two tries wait 1500 ms and then 3000 ms. Together with the two 4000 ms waits in
        /// OpenByCommandAndConnect, SAP GUI gets about 12.5 s to appear after the start command.
        /// </summary>
        private async Task<GuiApplication?> TryGetGuiApplicationWithExtraRetries(CancellationToken token)
        {
            await Task.Delay(1500, token);
            var result = await GetGuiApplication(token);
            if (result != null)
            {
                logger.Info(LogCyvovelContext.SapGui, "Connected successfully on additional attempt 1");
                return result;
            }

            logger.Debug(LogCyvovelContext.SapGui, "Waiting 3000ms for final attempt");
            await Task.Delay(3000, token);
            result = await GetGuiApplication(token);
            if (result != null)
            {
                logger.Info(LogCyvovelContext.SapGui, "Connected successfully on additional attempt 2");
                return result;
            }

            logger.Warn(LogCyvovelContext.SapGui, "Failed additional connection attempts");
            return null;
        }

        /// <summary>
        /// Starts SAP GUI with the shortcut executable and then attaches to the newest connection.
        /// Any failure is turned into a status and never thrown, except that a failure inside the
        /// attach step is rethrown only when the fallback match also fails. A cancelled token is
        /// thrown as an OperationCanceledException.
        /// </summary>
        public async Task<(SapGuiConnectionStatus, string)> OpenByCommandAndConnect(
            ConnectionSettings connectionSettings,
            CancellationToken token,
            bool isFullScreen,
            int instructionTimeoutMs)
        {
            logger.Info(LogCyvovelContext.SapGui, "Start Open By Command And Connect");

            try
            {
                // Determine which connection mode to use
                string connectionDescription;
                string connectionDescriptionForLog;

                // The SID is used unless the settings ask for the connection name or no SID is
                // set. In that case the saved connection description is passed quoted, without
                // caret escapes: cmd keeps a caret inside double quotes.
                if (!connectionSettings.UseConnectionNameAsDefault && !string.IsNullOrEmpty(connectionSettings.SID))
                {
                    connectionDescription = "-system=" + EscapeCmdArgument(connectionSettings.SID);
                    // The log variant keeps the raw value without caret escaping, so the log shows
                    // what the user entered.
                    connectionDescriptionForLog = "-system=" + connectionSettings.SID;
                    logger.Info(LogCyvovelContext.SapGui, "Using SID for connection");
                }
                else
                {
                    connectionDescription = "-desc=\"" + connectionSettings.ConnectionName + "\"";
                    connectionDescriptionForLog = "-desc=\"" + connectionSettings.ConnectionName + "\"";
                    logger.Info(LogCyvovelContext.SapGui, connectionSettings.UseConnectionNameAsDefault
                        ? "Using ConnectionName for connection (UseConnectionNameAsDefault=true)"
                        : "Using ConnectionName for connection (SSO/SNC mode)");
                }

                // Build credentials part - only add if credentials are available
                string credentialsPart = "";
                string credentialBlind = "";

                // Credentials are added only when SSO is off and both user and password are
                // present. In every other case the logon is left to SSO or SNC.
                if (!connectionSettings.UseSso && !string.IsNullOrEmpty(connectionSettings.User) && !string.IsNullOrEmpty(connectionSettings.Password))
                {
                    var escapedUserName = EscapeCmdArgument(connectionSettings.User);
                    var escapedPassword = EscapeCmdArgument(connectionSettings.Password);
                    credentialsPart = " -user=" + escapedUserName + " -pw=" + escapedPassword;
                    // The password never reaches the log line, which shows only asterisks.
                    credentialBlind = " -user=" + connectionSettings.User + " -pw=******";
                    logger.Info(LogCyvovelContext.SapGui, "Including user credentials in command");
                }
                else
                {
                    logger.Info(LogCyvovelContext.SapGui, connectionSettings.UseSso
                        ? "UseSso=true - skipping credentials, using SSO authentication"
                        : "No credentials provided - using SSO/SNC authentication");
                }

                // Build language part - append the -language switch only when the player set a logon language
                string languagePart = string.IsNullOrWhiteSpace(connectionSettings.Language) ? "" : " -language=" + EscapeCmdArgument(connectionSettings.Language);

                // The executable path is passed quoted on the command line; a Windows path never contains a double quote
                if (connectionSettings.ExePath == null || connectionSettings.ExePath.Contains('"'))
                {
                    logger.Error(LogCyvovelContext.SapGui, "Invalid exe path for SAP GUI shortcut: the path must not contain double quotes");
                    return (SapGuiConnectionStatus.FAILED, "");
                }

                // The log shows this line runs after "start". Start takes the first quoted
                // argument as the window title, so the empty "" pair stops the quoted executable
                // path from being taken as the title. A null client is passed as an empty value.
                string cmdArguments = $" \"\" \"{connectionSettings.ExePath}\" {connectionDescription} -client={EscapeCmdArgument(connectionSettings.Client ?? "")}{credentialsPart}{languagePart}";
                // Same layout as cmdArguments, but with unescaped values and a masked password,
                // for logging only.
                string cmdArgumentsForLog = $" \"\" \"{connectionSettings.ExePath}\" {connectionDescriptionForLog} -client={connectionSettings.Client}{credentialBlind}{languagePart}";

                logger.Info(LogCyvovelContext.SapGui, "run command: start " + cmdArgumentsForLog);
                var cmd = new CommandExecutor();
                try
                {
                    // A failing command is only logged. The polling below then decides whether SAP
                    // GUI came up anyway.
                    string infoOfCurrentCmd = cmd.ExecuteCommand(cmdArguments);
                    logger.Info(LogCyvovelContext.SapGui, "Info of execute command in cmd: " + infoOfCurrentCmd);
                }
                catch (Exception ex)
                {
                    logger.Error(LogCyvovelContext.SapGui, $"Error of execute command in cmd: {ex}");
                }

                // SAP GUI needs time to register its scripting engine after the start, so the
                // first lookup waits 4000 ms.
                await Task.Delay(OpenSAPLogonDelayMilliseconds, token);

                sapGuiHandler.GuiApplication = await GetGuiApplication();
                if (sapGuiHandler.GuiApplication == null)
                {
                    logger.Info(LogCyvovelContext.SapGui, $"Wait {OpenSAPLogonDelayMilliseconds} milli seconds and try again");
                    await Task.Delay(OpenSAPLogonDelayMilliseconds, token);

                    sapGuiHandler.GuiApplication = await GetGuiApplication();
                }

                if (sapGuiHandler.GuiApplication == null)
                {
                    logger.Info(LogCyvovelContext.SapGui, "Trying additional attempts with shorter delays");
                    sapGuiHandler.GuiApplication = await TryGetGuiApplicationWithExtraRetries(token);
                }

                if (sapGuiHandler.GuiApplication == null)
                {
                    logger.Error(LogCyvovelContext.SapGui, "Fail connect to GuiApplication after all attempts");
                    return (SapGuiConnectionStatus.FAILED, "");
                }

                try
                {
                    //The SAP GUI connection and its first session appear a moment after the application object, so on a loaded machine the very first read (e.g.
                    //the DPI lookup of the session's active window) ran before the session existed and raised a COMException. Wait until the session - and its
                    //window - are actually readable, with a bounded timeout, before reading from them.
                    int sessionAppearTimeoutMs = Math.Max(instructionTimeoutMs / SapSessionAppearTimeoutShareOfInstructionTimeout, SapSessionAppearMinimumTimeoutMilliseconds);
                    var sessionAppearStopwatch = Stopwatch.StartNew();
                    while (sapGuiHandler.GuiApplication.Connections.Length == 0)
                    {
                        ThrowIfSapSessionDidNotAppear(sessionAppearStopwatch, sessionAppearTimeoutMs, "SAP GUI has no connection yet");
                        await Task.Delay(SapSessionReadyPollMilliseconds, token);
                    }

                    // The last entry in Connections is taken as the one opened by the command just
                    // run.
                    sapGuiHandler.GuiConnection = (GuiConnection)sapGuiHandler.GuiApplication.Connections.ElementAt(sapGuiHandler.GuiApplication.Connections.Length - 1);

                    while (sapGuiHandler.GuiConnection.Children.Length == 0)
                    {
                        ThrowIfSapSessionDidNotAppear(sessionAppearStopwatch, sessionAppearTimeoutMs, "SAP GUI connection has no session yet");
                        await Task.Delay(SapSessionReadyPollMilliseconds, token);
                    }

                    // The first child of the new connection is its first session.
                    sapGuiHandler.GuiSession = (GuiSession)sapGuiHandler.GuiConnection.Children.ElementAt(0);
                    // The SID is recorded so that a later connect with another SID can detect that
                    // this session must be replaced.
                    sapGuiHandler.LastConnectionSID = connectionSettings.SID;
                    var activeWindow = await WaitForActiveWindowHandle(token);
                    sapGuiHandler.SapScreenDPI = GetCachedDpi(activeWindow);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, LogCyvovelContext.SapGui, "Fail get connection | children:");

                    // Instead of failing, it waits once more and tries to match an open session by
                    // its settings. The original exception is rethrown only when that match fails
                    // too.
                    await Task.Delay(OpenSAPLogonDelayMilliseconds, token);
                    var status = await ConnectCurrentSession(connectionSettings);
                    if (status == SapGuiConnectionStatus.FAILED)
                    {
                        throw;
                    }
                }

                // Runs before moving the window, so a multi-logon popup is answered first.
                HandleMultipleLogonPopup(sapGuiHandler.GuiSession, connectionSettings.ContinueWithMultipleLogon);
                HandleSapGuiLocation(isFullScreen);
                logger.Info(LogCyvovelContext.SapGui, "Open and connect succesfuly sessionId " + sapGuiHandler.GuiSession.Id);

                // Listeners are rebuilt here and again after the status bar check, so the later
                // call replaces the ones made here.
                InitConnectionHandler();

                try
                {
                    var sapStatusBar = sapGuiGlobalFunctions.GetStatusBar();
                    var sapStatusbarObj = new SAPStatusbar(sapStatusBar);
                    if (sapStatusBar != null)
                    {
                        var messageType = sapGuiGlobalFunctions.GetTypeStatus(sapStatusBar.MessageType);
                        logger.Error(LogCyvovelContext.SapGui, $"MessageType: {messageType}: {sapStatusbarObj.ControlVisualDesc}");
                        // An error message on the status bar after logon, such as a rejected
                        // logon, fails the connect and returns the status bar text to the caller.
                        if (messageType == SystemMessageType.ERROR)
                        {
                            return (SapGuiConnectionStatus.FAILED, sapStatusbarObj.ControlVisualDesc);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, LogCyvovelContext.SapGui, "GetStatusBar error");
                }

                logger.Debug(LogCyvovelContext.SapGui, "Connect Successfully");
                InitConnectionHandler();

                return (SapGuiConnectionStatus.OK, "");
            }
            catch (TargetInvocationException ex)
            {
                // The access-denied text is checked on the inner exception, because reflection
                // calls wrap the real COM error.
                if (ex.InnerException != null && ex.InnerException.Message.Contains("Access is denied"))
                {
                    logger.Error(ex.InnerException, LogCyvovelContext.SapGui, "Fail OpenAndConnect:");
                    return (SapGuiConnectionStatus.FAILED_ACCESS_DENIED, "");
                }
                logger.Error(ex, LogCyvovelContext.SapGui, "Fail OpenAndConnect:");
                return (SapGuiConnectionStatus.FAILED, "");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The outer catch reports a wrong shortcut executable name before treating the
                // failure as a general one.
                if (connectionSettings.ExePath.Contains("sapshcut.exe") == false)
                {
                    return (SapGuiConnectionStatus.FAILED_FILE_NAME_SAPSHCUT, "");
                }

                logger.Error(ex, LogCyvovelContext.SapGui, "Fail OpenAndConnect: ");
                return (SapGuiConnectionStatus.FAILED, "");
            }
        }

        // Throws a TimeoutException once the session-appear time budget is spent (letting the outer retry handler recover), otherwise logs and lets the
        // caller poll again.
        private void ThrowIfSapSessionDidNotAppear(Stopwatch sessionAppearStopwatch, int sessionAppearTimeoutMs, string reason)
        {
            // The check runs before each wait, so the loop waits at most one poll interval past
            // the timeout before throwing.
            if (sessionAppearStopwatch.ElapsedMilliseconds >= sessionAppearTimeoutMs)
            {
                throw new TimeoutException($"{reason} after {sessionAppearTimeoutMs} ms");
            }

            logger.Info(LogCyvovelContext.SapGui, $"{reason}, retrying in {SapSessionReadyPollMilliseconds} ms");
        }

        //Reading the session's active window handle needs its window to exist - right after it appears the GUI connection answers COMException
        //"Action cannot be performed" for a moment, so poll through those until it is readable.
        private async Task<IntPtr> WaitForActiveWindowHandle(CancellationToken token)
        {
            while (true)
            {
                //Catch only the COM exception of the unready window - anything else reaching here is a real failure and retrying it would only hide it
                try
                {
                    return new IntPtr(sapGuiHandler.GuiSession.ActiveWindow.Handle);
                }
                catch (COMException comEx)
                {
                    logger.Info(LogCyvovelContext.SapGui, $"SAP GUI window is not ready yet ({comEx.Message.Trim()}), retrying in {SapSessionReadyPollMilliseconds} ms");
                    await Task.Delay(SapSessionReadyPollMilliseconds, token);
                }
            }
        }

        /// <summary>
        /// Escapes the characters cmd treats specially by putting a caret before each. The caret
        /// itself is doubled first, so the carets added later are not doubled again. Example:
        /// a&amp;b%c becomes a^&amp;b^%c. A null input throws.
        /// </summary>
        private string EscapeCmdArgument(string input)
        {
            return input.Replace("^", "^^")
                        .Replace("&", "^&")
                        .Replace("|", "^|")
                        .Replace("<", "^<")
                        .Replace(">", "^>")
                        .Replace("%", "^%");
        }



        /// <summary>
        /// Full screen maximizes the window. Otherwise the window is placed at the top left, full
        /// working-area height and narrower than the screen. Failures are only logged.
        /// </summary>
        private void HandleSapGuiLocation(bool isFullScreen)
        {
            try
            {
                if (isFullScreen)
                {
                    sapGuiHandler.GuiSession.ActiveWindow.Maximize();
                }
                else
                {
                    //location full screen move to  middle left
                    int screenWidth = Screen.PrimaryScreen.Bounds.Width;
                    // The working area leaves out the taskbar, so the window does not reach under
                    // it.
                    int screenHeight = Screen.PrimaryScreen.WorkingArea.Height; //Move Window Based in Height without the taskbar

                    // Example: on a 1920-pixel-wide screen the window is 1920 - 460 = 1460 pixels
                    // wide.
                    const int halfScreenSapGuiWidthPlus10 = 460;
                    var wndWidthWithFullWidth = screenWidth - halfScreenSapGuiWidthPlus10;

                    var sapWindow = WindowUtils.GetMainWindow(sapGuiHandler.GuiSession);
                    IntPtr windowHandle = new IntPtr(sapWindow.Handle);
                    WindowUtils.MoveWindow(windowHandle, 0, 0, wndWidthWithFullWidth, screenHeight);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.SapGui, "Failed set sap gui location");
            }
        }

        /// <summary>
        /// Matches an open session against the settings with IsEqualTo and takes the first match.
        /// It returns FAILED when SAP GUI is unreachable or nothing matches, and then leaves the
        /// handler unchanged.
        /// </summary>
        private async Task<SapGuiConnectionStatus> ConnectCurrentSession(ConnectionSettings connectionSettings, bool withWaiting = false)
        {
            var guiApplication = await GetGuiApplication();
            if (guiApplication == null)
            {
                return SapGuiConnectionStatus.FAILED;
            }

            // The session list is kept in a field, so it holds the sessions from the last scan.
            currentSession = SapGuiSessionInfo.BuildCurrentSessionList(guiApplication);
            if (currentSession?.Count > 0)
            {
                var existingSapGuiSession = currentSession.FirstOrDefault(x => connectionSettings.IsEqualTo(x));
                if (existingSapGuiSession != null)
                {
                    sapGuiHandler.GuiApplication = guiApplication;
                    sapGuiHandler.GuiConnection = existingSapGuiSession.GuiConnection;
                    sapGuiHandler.GuiSession = existingSapGuiSession.GuiSession;
                    // The DPI is read for the matched session's own window, because that window
                    // may differ from the one cached before.
                    sapGuiHandler.SapScreenDPI = GetCachedDpi(sapGuiHandler.GuiSession.ActiveWindow.Handle);
                    sapGuiHandler.LastConnectionSID = connectionSettings.SID;

                    InitConnectionHandler();
                    logger.Info(LogCyvovelContext.SapGui, "Connect to an open session sessionId" + sapGuiHandler.GuiSession.Id);
                    return SapGuiConnectionStatus.OK;
                }
            }

            return SapGuiConnectionStatus.FAILED;
        }

        /// <summary>
        /// Attaches only when exactly one session is open in all connections. More sessions give
        /// FAILED_MULTI_SESSIONS, none gives FAILED_NO_SESSION, and any error is reported as no
        /// session.
        /// </summary>
        private async Task<SapGuiConnectionStatus> ConnectSingleOpenSession()
        {
            try
            {
                var guiApplication = await GetGuiApplication();
                var count = GetSessionsCount(guiApplication);

                if (guiApplication.Connections.Count > 1 || count > 1)
                {
                    return SapGuiConnectionStatus.FAILED_MULTI_SESSIONS;
                }
                else if (count == 0)
                {
                    return SapGuiConnectionStatus.FAILED_NO_SESSION;
                }

                sapGuiHandler.GuiApplication = guiApplication;
                sapGuiHandler.GuiConnection = (GuiConnection)sapGuiHandler.GuiApplication.Connections.ElementAt(0);
                sapGuiHandler.GuiSession = (GuiSession)sapGuiHandler.GuiConnection.Children.ElementAt(0);
                sapGuiHandler.SapScreenDPI = GetCachedDpi(sapGuiHandler.GuiSession.ActiveWindow.Handle);
                InitConnectionHandler();
                return SapGuiConnectionStatus.OK;
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.SapGui);
                return SapGuiConnectionStatus.FAILED_NO_SESSION;
            }
        }

        // Handle the multi-logon popup if this is not the first open session
        private void HandleMultipleLogonPopup(SAPFEWSELib.GuiSession session, bool continueWithMultipleLogon)
        {
            try
            {
                // More than one child window on the session means a modal window is open on top of
                // the main window.
                var numberOfWindows = session.Children.Count;
                if (numberOfWindows > 1)
                {
                    // This means its not the first session. Check if this is a multi-logon popup screen
                    SAPFEWSELib.GuiModalWindow guiModalWindow = (SAPFEWSELib.GuiModalWindow)session.ActiveWindow;
                    // When the settings say not to continue, the popup is left open as it is.
                    if (continueWithMultipleLogon)
                    {
                        // Continue with a concurrent session
                        SAPFEWSELib.GuiRadioButton multiOptionRadioButton = guiModalWindow.FindByName("MULTI_LOGON_OPT2", "GuiRadioButton") as SAPFEWSELib.GuiRadioButton;
                        if (multiOptionRadioButton != null)
                        {
                            multiOptionRadioButton.Selected = true;
                            logger.Info(LogCyvovelContext.SapGui, "Multiple logon detected: Proceeding with concurrent session (Option 2).");
                        }

                        // Click continue
                        session.SendCommand("");
                    }
                    // Else - do nothing for now, don't continue with additional logins.
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.SapGui, "Error handling multiple logon popup");
            }
        }

        //Short description of the open connection. Empty when SAP GUI cannot report it.
        //Prefers the connection description, falling back to "<system name> <client>" of the first session.
        public string DescribeConnection()
        {
            try
            {
                var connection = sapGuiHandler.GuiConnection;
                if (connection == null)
                {
                    return "";
                }

                if (!string.IsNullOrWhiteSpace(connection.Description))
                {
                    return connection.Description;
                }

                // The first session's system name and client are used only when the connection has
                // no description.
                var firstSession = connection.Sessions.Count > 0 ? connection.Sessions.Item(0) as GuiSession : null;
                return firstSession == null ? "" : firstSession.Info.SystemName + " " + firstSession.Info.Client;
            }
            catch (Exception)
            {
                return "";
            }
        }

        public async Task<(GuiSession session, int matchCount, List<string> openSessions)> FindSession(
            SapSessionMatchBy matchBy, MatchOperator titleOperator, string value, int timeoutSeconds, CancellationToken token)
        {
            //Polls every half second until a session matches or the timeout runs out. A failed scan of one session never stops the search. The open
            //sessions of the last scan are returned so a failed instruction can log what was open.
            var deadline = DateTime.UtcNow.AddSeconds(Math.Max(0, timeoutSeconds));
            while (true)
            {
                TokenUtils.ThrowIfCancellationRequested(token);
                var (match, matchCount, openSessions) = ScanSessions(matchBy, titleOperator, value);
                // Several matches end the search at once, without polling further. The caller gets
                // no session, but gets the match count to report the ambiguity.
                if (matchCount > 1)
                {
                    logger.Info(LogCyvovelContext.SapGui, $"FindSession: {matchCount} sessions match {matchBy} '{value}'. Open: {string.Join(" | ", openSessions)}");
                    return (null, matchCount, openSessions);
                }
                if (match != null)
                {
                    return (match, matchCount, openSessions);
                }
                if (DateTime.UtcNow >= deadline)
                {
                    //Logged so a failed find shows what was open when the timeout ran out.
                    logger.Info(LogCyvovelContext.SapGui, $"FindSession: no session matches {matchBy} '{value}' after {timeoutSeconds}s. Open: {string.Join(" | ", openSessions)}");
                    return (null, 0, openSessions);
                }
                // The delay takes the token, so a cancellation during the wait ends the search
                // with an OperationCanceledException.
                await Task.Delay(500, token);
            }
        }

        /// <summary>
        /// Counts every matching session and keeps the last one. A connection that cannot be read
        /// throws, while a single session that cannot be read is only logged and skipped.
        /// </summary>
        private (GuiSession session, int matchCount, List<string> openSessions) ScanSessions(SapSessionMatchBy matchBy, MatchOperator titleOperator, string value)
        {
            var openSessions = new List<string>();
            GuiSession match = null;
            int matchCount = 0;
            var connection = sapGuiHandler.GuiConnection;
            if (connection == null)
            {
                return (null, 0, openSessions);
            }
            int sessionCount;
            try
            {
                sessionCount = connection.Sessions.Count;
            }
            catch (Exception ex)
            {
                // An unreachable connection is thrown instead of returned, because retrying until
                // the timeout could not succeed.
                throw new SapGuiConnectionException("FindSession: the SAP GUI connection is not reachable", ex);
            }
            for (int i = 0; i < sessionCount; i++)
            {
                try
                {
                    var session = connection.Sessions.Item(i) as GuiSession;
                    if (session == null)
                    {
                        continue;
                    }
                    // A busy session is listed but never matched, because its window and info
                    // cannot be read while it is busy.
                    if (session.Busy)
                    {
                        openSessions.Add("(busy)");
                        continue;
                    }
                    var info = session.Info;
                    // wnd[0] is the session's main window. Its text is the title used for
                    // matching, and it is empty when the window cannot be found.
                    var title = (session.FindById("wnd[0]") as GuiMainWindow)?.Text ?? "";
                    openSessions.Add($"{info.SessionNumber}: '{title}' [{info.Transaction}, {info.Program}]");
                    var isMatch = matchBy switch
                    {
                        SapSessionMatchBy.Title => TitleMatches(title, titleOperator, value),
                        SapSessionMatchBy.SessionNumber => int.TryParse(value, out int sessionNumber) && info.SessionNumber == sessionNumber,
                        SapSessionMatchBy.Program => string.Equals(info.Program, value, StringComparison.OrdinalIgnoreCase),
                        SapSessionMatchBy.Transaction => string.Equals(info.Transaction, value, StringComparison.OrdinalIgnoreCase),
                        _ => false
                    };
                    if (isMatch)
                    {
                        matchCount++;
                        match = session;
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, LogCyvovelContext.SapGui, $"FindSession: could not read session #{i}");
                }
            }
            return (match, matchCount, openSessions);
        }

        /// <summary>
        /// Every operator ignores case. Any operator not listed falls back to Contains.
        /// </summary>
        private static bool TitleMatches(string title, MatchOperator titleOperator, string value)
        {
            return titleOperator switch
            {
                MatchOperator.IsIdentical => string.Equals(title, value, StringComparison.OrdinalIgnoreCase),
                MatchOperator.StartsWith => title.StartsWith(value, StringComparison.OrdinalIgnoreCase),
                MatchOperator.EndsWith => title.EndsWith(value, StringComparison.OrdinalIgnoreCase),
                _ => title.Contains(value, StringComparison.OrdinalIgnoreCase)
            };
        }

        /// <summary>
        /// Counts sessions across all connections. A connection that cannot be read adds nothing,
        /// while a null application throws.
        /// </summary>
        private int GetSessionsCount(GuiApplication? guiApp)
        {
            int count = 0;
            var connectionsLength = guiApp.Connections.Count;
            for (int i = 0; i < connectionsLength; i++)
            {
                GuiConnection? guiConnection = null;
                try
                {
                    guiConnection = ((GuiConnection)guiApp.Connections.ElementAt(i));
                }
                catch (Exception)
                {
                    // no exist connection
                }

                if (guiConnection != null)
                {
                    count += guiConnection.Sessions.Count;
                }
            }
            return count;
        }

        /// <summary>
        /// Returns false only when the value reads "0" under HKCU or HKLM, checked in that order. A
        /// missing key, a missing value or a read error counts as enabled.
        /// </summary>
        private static bool CheckRegistryEnableValue(string subKey, string valueName)
        {
            try
            {
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(subKey))
                {
                    if (key != null)
                    {
                        var value = key.GetValue(valueName);
                        if (value != null && value.ToString() == "0")
                        {
                            return false;
                        }
                    }
                }
                using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(subKey))
                {
                    if (key != null)
                    {
                        var value = key.GetValue(valueName);
                        if (value != null && value.ToString() == "0")
                        {
                            return false;
                        }
                    }
                }
                return true; // Feature is enabled
            }
            catch (Exception ex)
            {
                logger.Info(LogCyvovelContext.SapGui, "Error reading registry: " + ex.Message);
            }
            return true; // Doesn't Looks Like DISABLE
        }

        /// <summary>
        /// SNC counts as enabled when SNC/Enable is present and not "0" under HKCU or HKLM. A read
        /// error counts as disabled.
        /// </summary>
        private static bool CheckSNCEnabled()
        {
            try
            {
                string connectionKeyPath = @"SOFTWARE\SAP\SAPGUI Front\SAP Frontend Server\Connection";
                
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(connectionKeyPath))
                {
                    if (key != null)
                    {
                        var valueSncEnable = key.GetValue("SNC/Enable");
                        if (valueSncEnable != null && valueSncEnable.ToString() != "0")
                        {
                            return true;
                        }
                    }
                }
                
                using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(connectionKeyPath))
                {
                    if (key != null)
                    {
                        var valueSncEnable = key.GetValue("SNC/Enable");
                        if (valueSncEnable != null && valueSncEnable.ToString() != "0")
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Info(LogCyvovelContext.SapGui, "Error reading SNC from registry: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Uses the SAP Logon window and a saved connection name. Without a user, or with SSO, it
        /// attaches as soon as the connection opens. Otherwise it fills in and submits the logon
        /// screen.
        /// </summary>
        private async Task<(SapGuiConnectionStatus, string)> OpenAndConnectByVisual(ConnectionSettings connectionSettings, bool isFullScreen)
        {
            if (string.IsNullOrWhiteSpace(connectionSettings.ConnectionName))
            {
                logger.Error(LogCyvovelContext.SapGui, "Interactive connection requested without a connection name");
                return (SapGuiConnectionStatus.FAILED, "For interactive login, the connection name must have a value");
            }

            try
            {
                var isSAPLogonOpen = IsSAPLogonWindowOpen();
                if (!isSAPLogonOpen)
                {
                    // The result is not checked. A logon that failed to open shows up in the
                    // attempts of LogonSavedConnectionName.
                    await OpenSAPLogon(connectionSettings.ExePathSapVisually);
                }

                var (connectionIsOk, guiSession, failMessage) = await LogonSavedConnectionName(connectionSettings.ConnectionName);
                if (connectionIsOk)
                {
                    if (connectionSettings.UseSso || string.IsNullOrEmpty(connectionSettings.User))
                    {
                        logger.Debug(LogCyvovelContext.SapGui, "Connect Successfully to SSO");
                        sapGuiHandler.GuiSession = guiSession;
                        sapGuiHandler.SapScreenDPI = GetCachedDpi(sapGuiHandler.GuiSession.ActiveWindow.Handle);
                        sapGuiHandler.LastConnectionSID = connectionSettings.SID;
                        InitConnectionHandler();
                        return (SapGuiConnectionStatus.OK, "");
                    }
                    else
                    {
                        var (connectByPlayingIsOk, connectByPlayingMessage) = ConnectByPlaying(guiSession, connectionSettings);
                        if (connectByPlayingIsOk)
                        {
                            HandleSapGuiLocation(isFullScreen);
                            return (SapGuiConnectionStatus.OK, "");
                        }
                        else
                        {
                            return (SapGuiConnectionStatus.FAILED, connectByPlayingMessage);
                        }
                    }
                }
                else
                {
                    return (SapGuiConnectionStatus.FAILED, failMessage);
                }
            }
            catch (Exception ex)
            {
                // The catch reports a wrong SAP Logon executable name, as given by
                // ExePathSapVisually, before treating the failure as a general one.
                if (connectionSettings.ExePathSapVisually.Contains("saplogon.exe") == false)
                {
                    return (SapGuiConnectionStatus.FAILED_FILE_NAME_SAPLOGON, "");
                }

                logger.Error(ex, LogCyvovelContext.SapGui);
                return (SapGuiConnectionStatus.FAILED, "");
            }
        }

        /// <summary>
        /// Checks only for a running process named saplogon, not whether its window is shown.
        /// </summary>
        private bool IsSAPLogonWindowOpen()
        {
            var processes = Process.GetProcessesByName("saplogon");
            return (processes.Length > 0);
        }

        private async Task<SapGuiConnectionStatus> OpenSAPLogon(string sapLogonexePath)
        {
            try
            {
                Process.Start(sapLogonexePath);

                // Wait for the SAP Logon window to become available
                bool windowFound = false;
                DateTime startTime = DateTime.Now;

                // Polls every 500 ms for at most 4000 ms after starting the process.
                while (!windowFound && (DateTime.Now - startTime).TotalMilliseconds < OpenSAPLogonDelayMilliseconds)
                {
                    windowFound = IsSAPLogonWindowOpen();

                    if (!windowFound)
                    {
                        await Task.Delay(500);
                    }
                }

                if (!windowFound)
                {
                    logger.Error(LogCyvovelContext.SapGui, "SAP Logon window did not open within the specified time.");
                    return SapGuiConnectionStatus.FAILED;
                }
            }
            catch (Win32Exception ex)
            {
                logger.Error(LogCyvovelContext.SapGui, "Failed to start SAP Logon process. Ensure the correct path to the executable is provided. error: " + ex.Message);
                return SapGuiConnectionStatus.FAILED;
            }
            catch (Exception ex)
            {
                logger.Error(LogCyvovelContext.SapGui, "Failed to open SAP Logon. Check the provided path or for other issues: " + ex.Message);
                return SapGuiConnectionStatus.FAILED;
            }

            return SapGuiConnectionStatus.OK;
        }

        /// <summary>
        /// Tries up to 4 times. A missing application waits 4000 ms before the next try, and a
        /// failed open waits 2000 ms. A COM failure on the last try is returned as a message, while
        /// any other failure is thrown.
        /// </summary>
        private async Task<(bool, GuiSession, string)> LogonSavedConnectionName(string savedConnectionName)
        {
            int maxAttempts = 4;
            int attempt = 1;

            while (attempt <= maxAttempts)
            {
                try
                {
                    logger.Info(LogCyvovelContext.SapGui, $"LogonSavedConnectionName attempt {attempt}/{maxAttempts}");

                    var guiApplication = await GetGuiApplication();
                    if (guiApplication == null)
                    {
                        if (attempt < maxAttempts)
                        {
                            logger.Info(LogCyvovelContext.SapGui, $"GuiApplication null, waiting {OpenSAPLogonDelayMilliseconds}ms and trying again");
                            await Task.Delay(OpenSAPLogonDelayMilliseconds);
                            // The attempt is counted here because continue skips the increment at
                            // the end of the loop.
                            attempt++;
                            continue;
                        }
                        throw new SapGuiConnectionException("Failed to Get GuiApplication after multiple attempts.");
                    }

                    var guiConnection = guiApplication.OpenConnection(savedConnectionName, true, true);
                    var guiSession = (GuiSession)guiConnection.Sessions.Item(0);
                    // Test tool mode is set on the new session before any other use of it.
                    guiSession.TestToolMode = TestToolModeValue;

                    // The session is not stored here. Each caller stores it only after its own
                    // checks.
                    sapGuiHandler.GuiApplication = guiApplication;
                    sapGuiHandler.GuiConnection = guiConnection;

                    logger.Info(LogCyvovelContext.SapGui, $"Successfully connected to saved connection on attempt {attempt}");
                    return (true, guiSession, "");
                }
                catch (COMException ex)
                {
                    logger.Info(LogCyvovelContext.SapGui, $"COM Exception on attempt {attempt}: {ex.Message}");

                    if (attempt >= maxAttempts)
                    {
                        return (false, null, ex.Message);
                    }
                    await Task.Delay(2000); // 2 seconds delay between attempts
                }
                catch (Exception ex)
                {
                    logger.Error(LogCyvovelContext.SapGui, $"Failed to logon to SAP on attempt {attempt}: {ex.Message}");

                    if (attempt >= maxAttempts)
                    {
                        throw new SapGuiConnectionException("Failed to logon to SAP.", ex);
                    }
                    await Task.Delay(2000); // 2 seconds delay between attempts
                }

                attempt++;
            }

            return (false, null, "Failed after all attempts");
        }

        //Caches the DPI of the last window handle - avoids one interop GetDpiForWindow call for each (almost every) command.
        private int GetCachedDpi(IntPtr hwnd)
        {
            // A DPI of 0 is never served from the cache, so a failed read is retried on the next
            // call.
            if (_cachedHwnd == hwnd && _cachedDpi != 0)
            {
                return _cachedDpi;
            }
            _cachedDpi = GetDpiForWindow(hwnd);
            _cachedHwnd = hwnd;
            return _cachedDpi;
        }


        /// <summary>
        /// Fills client, user, password and the optional language into the logon screen, then
        /// submits it. A scripting failure is thrown as a SapGuiConnectionException, while an error
        /// on the status bar is returned as (false, text).
        /// </summary>
        private (bool, string) ConnectByPlaying(GuiSession session, ConnectionSettings connectionSettings)
        {
            try
            {
                sapGuiHandler.GuiSession = session;
                sapGuiHandler.LastConnectionSID = connectionSettings.SID;
                sapGuiHandler.SapScreenDPI = GetCachedDpi(sapGuiHandler.GuiSession.ActiveWindow.Handle);

                // Play the SAP logon fields from the connection settings.
                var controlClient = (GuiTextField)session.ActiveWindow.FindByName(ClientFieldName, "GuiTextField");
                controlClient.Text = connectionSettings.Client;

                var controlUser = (GuiTextField)session.ActiveWindow.FindByName(UserFieldName, "GuiTextField");
                controlUser.Text = connectionSettings.User;

                // The password control is looked up with the GuiPasswordField type and then cast
                // to GuiTextField.
                var controlPassword = (GuiTextField)session.ActiveWindow.FindByName(PasswordFieldName, "GuiPasswordField");
                controlPassword.Text = connectionSettings.Password;

                //The logon language is also set on the logon screen (only when the player set one).
                SetLanguageField(session, connectionSettings.Language);

                try
                {
                    // The screenshot is taken before Enter is sent, while the filled logon screen
                    // is still shown. A failed capture does not stop the logon.
                    sapLogonCapture = screenshotManager.Capture(sapGuiHandler.GuiSession);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, LogCyvovelContext.SapGui, "Failed to get screenshot from sap logon ");
                }

                // Click Enter and log on to SAP
                session.SendCommand("");

                // Handle multi-logon popup if this is not the first session
                HandleMultipleLogonPopup(session, connectionSettings.ContinueWithMultipleLogon);

                try
                {
                    var sapStatusBar = sapGuiGlobalFunctions.GetStatusBar();
                    var sapStatusbarObj = new SAPStatusbar(sapStatusBar);
                    if (sapStatusBar != null)
                    {
                        var messageType = sapGuiGlobalFunctions.GetTypeStatus(sapStatusBar.MessageType);
                        logger.Info(LogCyvovelContext.SapGui, "messageType " + messageType.ToString());
                        if (messageType == SystemMessageType.ERROR)
                        {
                            return (false, sapStatusbarObj.ControlVisualDesc);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, LogCyvovelContext.SapGui, "GetStatusBar error:");
                }

                logger.Debug(LogCyvovelContext.SapGui, "Connect Successfully");
                InitConnectionHandler();

                return (true, "");
            }
            catch (COMException ex)
            {
                logger.Error(LogCyvovelContext.SapGui, "Failed to connect to SAP. COMException: " + ex.Message);
                throw new SapGuiConnectionException("Failed to connect to SAP. Ensure SAP GUI scripting is enabled and configured properly.", ex);
            }
            catch (Exception ex)
            {
                logger.Error(LogCyvovelContext.SapGui, "Failed to connect to SAP: " + ex.Message);
                throw new SapGuiConnectionException("Failed to connect to SAP.", ex);
            }
        }


        /// <summary>
        /// A blank language leaves the field as it is. A failure to set it is only logged, so the
        /// logon goes on with the system default.
        /// </summary>
        private void SetLanguageField(GuiSession session, string language)
        {
            if (string.IsNullOrWhiteSpace(language))
            {
                return;
            }

            try
            {
                var controlLanguage = (GuiTextField)session.ActiveWindow.FindByName(LanguageFieldName, "GuiTextField");
                controlLanguage.Text = language;
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.SapGui, "Failed to set language '" + language + "' on the SAP logon screen - continuing with the system default");
            }
        }

        /// <summary>
        /// Creates new application and session listeners for the handler's current session each
        /// time it is called.
        /// </summary>
        private void InitConnectionHandler()
        {
            this.sapGuiHandler.ApplicationListener = new SapGuiApplicationListener(this.sapGuiHandler);
            this.sapGuiHandler.ApplicationListener.InitEventListeners();

            this.sapGuiHandler.SessionListener = new SapGuiSessionListener(this.sapGuiHandler, this.instructionBuilder, this.screenshotManager);
        }

        public void CloseSapLogon()
        {
            try
            {
                var processes = Process.GetProcessesByName("saplogon");
                if (processes.Length > 0)
                {
                    foreach (var process in processes)
                    {
                        try
                        {
                            // WaitForExit follows Kill, so each process has ended before the next
                            // one is handled. A failure on one process does not stop the others.
                            process.Kill();
                            process.WaitForExit();
                            logger.Info(LogCyvovelContext.SapGui, $"Process {process.ProcessName} with ID {process.Id} was terminated.");
                        }
                        catch (Exception ex)
                        {
                            logger.Error(LogCyvovelContext.SapGui, "Failed to terminate process " + process.ProcessName + ": " + ex.Message);
                        }
                    }
                }
                else
                {
                    logger.Info(LogCyvovelContext.SapGui, "No SAP Logon processes found.");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.SapGui);
            }
        }
    }
}
