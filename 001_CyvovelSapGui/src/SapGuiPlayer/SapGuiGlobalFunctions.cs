using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using CyvovelCommon;
using CyvovelCommon.Player.PlayableScript;
using Cyvovel.Infra.Log;
using Cyvovel.SapGui.DataModels;
using Cyvovel.SapGui.EnumsAndConst;
using static Cyvovel.SapGui.EnumsAndConst.SapGuiCommands;
using Cyvovel.SapGui.PlayerLogic;
using Cyvovel.SapGui.SapGuiObjects;
using SAPFEWSELib;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Cyvovel.SapGui.SapGuiPlayer
{
    public class SapGuiGlobalFunctions
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private SapGuiHandler _sapGuiHandler;

        /// <summary>
        /// Starting from this recorder version, simple container actions are produced with <c>[0,0]</c>
        /// inline in the component path but without positional properties. Older versions append a
        /// trailing <c>[row,col]</c> (and for Tabstrip switches duplicate the path as
        /// "..., tabp..., src, [0,0], [0,0]").
        /// See PLAYER-7624, PLAYER-7704.
        /// </summary>
        public const string SimpleContainerLastBracketPairFromVersion = "26.11.105";

        /// <summary>
        /// Initializes a new instance of the <see cref="Cyvovel.SapGui.SapGuiPlayer.SapGuiGlobalFunctions"/> class.
        /// </summary>
        /// <param name="_sapGuiHandler">The SAP GUI handler instance used to access SAP GUI components and sessions.</param>
        public SapGuiGlobalFunctions(SapGuiHandler _sapGuiHandler)
        {
            this._sapGuiHandler = _sapGuiHandler;
        }
        /// <summary>
        /// Gets the JSON representation of the SAP GUI active window.
        /// </summary>
        /// <returns>A JSON string representing the window hierarchy, or an empty string in case of failure..</returns>
        public String GetActiveWindowJson()
        {
            try
            {
                if (_sapGuiHandler != null && _sapGuiHandler.GuiSession != null)
                {
                    string[] standardProperties = new string[] { "Id", "Type", "Name", "IconName", "Text", "Value", "SubType", "DefaultToolTip", "ToolTip", "Changeable" };
                    return GetObjectTreeStringSafely(standardProperties, _sapGuiHandler?.GuiSession?.ActiveWindow.Id ?? "");   
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.CurrentContext, "Error getting active window");
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets is Enable or Disable method by FrontEnd Data.
        /// </summary>
        /// <param name="type">The type represents the macro target.</param>
        /// <param name="action">The action represents the macro action (inside type).</param>
        /// <returns>Return if enable or disable.</returns>
        public bool GetIsEnable(string type, string action, string subType)
        {
            try
            {
                var name = type + "Commands";
                // Global commands are enabled for every component type, before any type-specific
                // check.
                if (Enum.IsDefined(typeof(GlobalSapGuiCommands), action))
                {
                    return true;
                }

                // A recognised subType decides alone and never falls through to the type switch.
                // An unrecognised or null subType goes on to the type check.
                switch (subType)
                {
                    case "Tree":
                        if (Enum.IsDefined(typeof(TreeShellCommands), action))
                        {
                            return true;
                        }
                        return false;
                    case "GridView":
                        if (Enum.IsDefined(typeof(GridViewShellCommands), action))
                        {
                            return true;
                        }
                        return false;
                    case "Toolbar":
                        if (Enum.IsDefined(typeof(ToolbarShellCommands), action))
                        {
                            return true;
                        }
                        return false;
                    case "TextEdit":
                        if (Enum.IsDefined(typeof(TextEditShellCommands), action))
                        {
                            return true;
                        }
                        return false;
                    case "Picture":
                        if (Enum.IsDefined(typeof(PictureShellCommands), action))
                        {
                            return true;
                        }
                        return false;
                    case "BarChart":
                        if (Enum.IsDefined(typeof(BarChartShellCommands), action))
                        {
                            return true;
                        }
                        return false;
                    case "HTMLViewer":
                        if (Enum.IsDefined(typeof(HTMLViewerShellCommands), action))
                        {
                            return true;
                        }
                        return false;
                    case "ApoGrid":
                        return Enum.IsDefined(typeof(GuiApoGridCommands), action);
                }

                switch (type)
                {
                    case "GuiTab":
                        if (Enum.IsDefined(typeof(GuiTabCommands), action))
                        {
                            return true;
                        }
                        break;
                    case "GuiModalWindow":
                    case "GuiMainWindow":
                    case "FrameWindow":
                        if (Enum.IsDefined(typeof(WindowCommands), action))
                        {
                            return true;
                        }
                        break;
                    case "GuiComboBox":
                        if (Enum.IsDefined(typeof(GuiComboBoxCommands), action))
                        {
                            return true;
                        }
                        break;
                    case "GuiButton":
                        if (Enum.IsDefined(typeof(GuiButtonCommands), action))
                        {
                            return true;
                        }
                        break;
                    case "GuiOkCodeField":
                        if (Enum.IsDefined(typeof(GuiOkCodeFieldCommands), action))
                        {
                            return true;
                        }
                        break;
                    case "GuiCheckBox":
                        if (Enum.IsDefined(typeof(GuiCheckBoxCommands), action))
                        {
                            return true;
                        }
                        break;
                    case "GuiRadioButton":
                        if (Enum.IsDefined(typeof(GuiRadioButtonCommands), action))
                        {
                            return true;
                        }
                        break;
                    case "GuiScrollbar":
                        if (Enum.IsDefined(typeof(GuiScrollbarCommands), action))
                        {
                            return true;
                        }
                        break;
                    case "GuiStatusBarLink":
                        if (Enum.IsDefined(typeof(GuiStatusBarLinkCommands), action))
                        {
                            return true;
                        }
                        break;
                    case "GuiStatusbar":
                        if (Enum.IsDefined(typeof(GuiStatusbarCommands), action))
                        {
                            return true;
                        }
                        break;
                    case "GuiDialogShell":
                        if (Enum.IsDefined(typeof(GuiDialogShellCommands), action))
                        {
                            return true;
                        }
                        break;
                    case "GuiTableControl":
                        if (Enum.IsDefined(typeof(GuiTableControlCommands), action))
                        {
                            return true;
                        }
                        break;
                    case "GuiMenu":
                        if (Enum.IsDefined(typeof(GuiMenuCommands), action))
                        {
                            return true;
                        }
                        break;
                }
                    
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.CurrentContext);
            }

            return false;
        }
        /// <summary>
        /// Converts a SAP GUI message type string to a <see cref="SystemMessageType"/>.
        /// </summary>
        /// <param name="messageType">The message type code (e.g., "E", "W", "S", "I").</param>
        /// <returns>A <see cref="SystemMessageType"/> corresponding to the input.
        /// Returns <see cref="SystemMessageType.Unknown"/> for unrecognized codes.</returns>
        public SystemMessageType GetTypeStatus(string messageType)
        {
            // Codes are compared case-insensitively. A null messageType throws before the switch.
            switch (messageType.ToLower())
            {
                case "e":
                    return SystemMessageType.Error;
                case "w":
                    return SystemMessageType.Warn;
                case "s":
                    return SystemMessageType.Success;
                case "i":
                    return SystemMessageType.Info;
                default:
                    return SystemMessageType.Unknown;
            }
        }
        /// <summary>
        /// Gets the status bar by id or name.
        /// </summary>
        /// <returns>Return the GuiStatusBar.</returns>
        public GuiStatusbar GetStatusBar(GuiSession session = null)
        {
            GuiStatusbar statusBar = null;
            session ??= _sapGuiHandler.GuiSession;
            try
            {
                // The name search inside wnd[0] is tried first. A direct session path to the
                // status bar is the fallback when it yields nothing.
                var guiFrame = (GuiFrameWindow)session.FindById("wnd[0]");
                statusBar = FindStatusBar(guiFrame);
                if (statusBar == null)
                {
                    statusBar = (GuiStatusbar)session.FindById(session.Id + "/wnd[0]/sbar");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.CurrentContext);
            }

            return statusBar;
        }
        /// <summary>
        /// Attempts to locate the status bar within a <see cref="GuiFrameWindow"/>.
        /// </summary>
        /// <param name="window">The frame window to search for the status bar.</param>
        /// <returns>
        /// A <see cref="GuiStatusbar"/> instance if found; otherwise, <c>null</c> if the status bar is not present.
        /// </returns>
        private GuiStatusbar FindStatusBar(GuiFrameWindow window)
        {
            try
            {
                // FindByName throws when nothing matches, so the exception path tries the fixed Id
                // instead.
                return window.FindByName("sbar", "GuiStatusbar") as GuiStatusbar;
            }
            catch (Exception)
            {
                return _sapGuiHandler.GuiSession.FindById($"{window.Id}/sbar") as GuiStatusbar;
            }
        }

        /// <summary>
        /// Determines if the GridView row index is adjusted in the current SAP environment.
        /// </summary>
        /// <returns>
        /// <see langword="true"/> if the major version is 8000 with a patch level below 3, or 7700 with a patch level below 13; otherwise, <see langword="false"/>.
        /// </returns>
        public bool ShouldAdjustGridViewRowIndex()
        {
            var guiApp = _sapGuiHandler.GuiApplication;
            var majorVersion = guiApp.MajorVersion;
            var patchLevel = guiApp.Patchlevel;

            // Only these two release lines with low patch levels get the row-index adjustment. For
            // example, 7700 with patch 12 gives true, and 7700 with patch 13 gives false.
            if (majorVersion == 8000 && patchLevel < 3)
            {
                return true;
            }

            if (majorVersion == 7700 && patchLevel < 13)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Retrieves a specific GUI component from the active window by its unique ID or, as a fallback,
        /// by searching for components with the given name and type within their parent containers.
        /// </summary>
        /// <param name="componentId">Unique ID of the GUI component to locate. Preferred over all other search criteria.</param>
        /// <param name="componentName">Name of the component to search for if ID is not found. Used as the primary criterion in the name-and-parent lookup.</param>
        /// <param name="componentType">Type of the component (e.g., "GuiButton", "GuiTextField") to filter the name-based search.</param>
        /// <param name="parentName">Expected name of the component’s parent used to disambiguate multiple results when searching by name.</param>
        /// <returns>
        /// The matched GUI component if found; 
        /// otherwise, the result of a name-only lookup on the active window.
        /// </returns>
        public GuiComponent GetGuiComponentByIdOrParentName(string componentId, string componentName = "", string componentType = "",string parentName = "")
        {
            GuiComponent component = null;
            try
            {
                if (!string.IsNullOrEmpty(componentId))
                {
                    component = _sapGuiHandler.GuiSession.FindById(componentId);
                }

                // The name search prefers a candidate whose parent's name contains parentName. An
                // empty parentName matches the first candidate.
                if (component == null)
                {
                    GuiComponentCollection guiComponentCollection = _sapGuiHandler.GuiSession.ActiveWindow.FindAllByName(componentName, componentType);

                    foreach (GuiComponent guiComponent in guiComponentCollection)
                    {
                        if (guiComponent.Parent.Name.Contains(parentName))
                            return guiComponent;
                    }

                    component = _sapGuiHandler.GuiSession.ActiveWindow.FindByName(componentName, componentType);
                    return component;
                }
            }
            catch 
            {
                GuiComponentCollection guiComponentCollection = _sapGuiHandler.GuiSession.ActiveWindow.FindAllByName(componentName, componentType);

                foreach (GuiComponent guiComponent in guiComponentCollection)
                {
                    if (guiComponent.Parent.Name.Contains(parentName))
                        return guiComponent;
                }

                component = _sapGuiHandler.GuiSession.ActiveWindow.FindByName(componentName, componentType);

                return component;
            }

            return component;
        }



        /// <summary>
        /// Retrieves a SAP GUI component using its unique ID, or falls back to name- and type-based lookup on the active window.
        /// </summary>
        /// <param name="componentId">Unique identifier of the GUI component. Used as the primary lookup method.</param>
        /// <param name="componentName">Name of the GUI component. Used when the ID is not provided or no component is found.</param>
        /// <param name="componentType">Type of the GUI component (e.g., GuiButton, GuiTextField) to help filter the result.</param>
        /// <returns>
        /// The <see cref="GuiComponent"/> corresponding to the given ID or name/type criteria;
        /// or <c>null</c> if no match is found.
        /// </returns>
        public GuiComponent GetGuiComponent(string componentId, string componentName = "", string componentType = "")
        {
            GuiComponent component = null;
            try
            {
                if (!string.IsNullOrEmpty(componentId))
                {
                    component = _sapGuiHandler.GuiSession.FindById(componentId);
                }
                
                if (component == null)
                {
                    component = _sapGuiHandler.GuiSession.ActiveWindow.FindByName(componentName, componentType);
                }
            }
            catch (Exception)
            {
                Dictionary<GuiComponent, int> guiShellToMatchCount = new Dictionary<GuiComponent, int>();
                GuiComponentCollection duplicatesComponents = _sapGuiHandler.GuiSession.ActiveWindow.FindAllByName(componentName, componentType);
                if (duplicatesComponents.Count > 0)
                {
                    for (int i = 0; i < duplicatesComponents.Length; i++)
                    {
                        GuiComponent guiComponent = duplicatesComponents.Item(i);
                        if (guiComponent is GuiShell)
                        {
                            // When the direct lookup threw, name duplicates are ranked by how many
                            // trailing characters their Id shares with the recorded Id. Only
                            // shells are ranked. For example, ".../shell" and ".../cntl/shell"
                            // compared with "x/cntl/shell" score 6 and 11, so the second wins.
                            int matchCount = GetReverseMatchLength(componentId, guiComponent.Id);
                            // Each component from FindAllByName is a distinct key. A repeated COM
                            // wrapper for the same object would make Add throw.
                            guiShellToMatchCount.Add(guiComponent, matchCount);
                        }
                    }
                    if (guiShellToMatchCount.Count > 0)
                    {
                        // On equal scores, OrderByDescending is stable and keeps the first found.
                        KeyValuePair<GuiComponent, int> closestComponent = guiShellToMatchCount.OrderByDescending(x => x.Value).First();
                        return closestComponent.Key;
                    }
                }

                component = _sapGuiHandler.GuiSession.ActiveWindow.FindByName(componentName, componentType);

                return component;
            }

            return component;
        }
        /// <summary>
        /// Calculates the number of matching characters between two strings when compared from the end.
        /// </summary>
        /// <param name="oldComponentID">The first string.</param>
        /// <param name="idToCompare">The second string.</param>
        /// <returns>The number of characters that match when comparing from the end of both strings.</returns>
        private static int GetReverseMatchLength(string oldComponentID, string idToCompare)
        {
            // This counts equal characters from the end until the first difference. For example,
            // "abcXYZ" and "qqXYZ" give 3. A null string throws.
            int matchCount = 0;
            int oldComponentLength = oldComponentID.Length;
            int idToCompareLength = idToCompare.Length;
            int minLength = Math.Min(oldComponentLength, idToCompareLength);

            for (int i = 1; i <= minLength; i++)
            {
                if (oldComponentID[oldComponentLength - i] != idToCompare[idToCompareLength - i])
                    break;
                matchCount++;
            }

            return matchCount;
        }
        /// <summary>
        /// Extracts the SAP GUI ID substring starting from "wnd" up to the end of the ID.
        /// </summary>
        /// <param name="id">The full SAP GUI object ID string.</param>
        /// <returns>A substring starting at "wnd" through the end of the ID.</returns>
        /// <exception cref="Exception">Thrown if the ID does not contain "wnd".</exception>
        public string GetID(string id)
            {
            // The session prefix is cut away. For example, "/app/con[0]/ses[0]/wnd[0]/usr" becomes
            // "wnd[0]/usr". The first "wnd" in the string is used.
            int location = id.IndexOf("wnd");
            if (location != -1)
            {
                return id.Substring(location);
            }
            else
            {
                throw new Exception("id not contains wnd. id: " + id);
            }
        }
        /// <summary>
        /// Retrieves the name of the selected tab based on the provided SAP GUI component type and ID.
        /// </summary>
        /// <param name="type">The SAP GUI component type. The search is skipped when it is "GuiTab".</param>
        /// <param name="id">The ID of the GUI component, typically containing a segment that includes "tabp".</param>
        /// <returns>A string representing the text of the active tab, or an empty <see cref="string"/> if not found or on error.</returns>
        public string GetTabNameParam(string type, string id)
        {
            string tabName = string.Empty;
            try
            {
                if (type != "GuiTab")
                {
                    string tabValue = "";
                    // This extracts the segment after "tabp" up to the next slash. For example,
                    // "wnd[0]/usr/tabsT/tabpTAB1/ssub" gives tabValue "TAB1" and tabId
                    // "wnd[0]/usr/tabsT/tabpTAB1".
                    int startIndex = id.IndexOf("tabp");
                    if (startIndex != -1)
                    {
                        int endIndex = id.IndexOf('/', startIndex);
                        logger.Debug(LogCyvovelContext.CurrentContext, $"Tab extraction: id='{id}', startIndex={startIndex}, endIndex={endIndex}");
                        if (endIndex != -1)
                        {
                            tabValue = id.Substring(startIndex + 4, endIndex - startIndex - 4);
                            logger.Debug(LogCyvovelContext.CurrentContext, $"Extracted tabValue='{tabValue}'");

                            var findStartTime = Environment.TickCount64;
                            var tabId = id.Substring(0, endIndex);
                            // The visible tab text, not the technical segment, is returned. A
                            // non-tab at that Id yields "".
                            var tabComponent = _sapGuiHandler.GuiSession.FindById(tabId) as GuiTab;
                            tabName = tabComponent?.Text ?? string.Empty;
                            logger.Debug(LogCyvovelContext.CurrentContext, $"Tab name resolved: tabId='{tabId}', tabName='{tabName}' in {Environment.TickCount64 - findStartTime}ms");
                        }
                        else
                        {
                            logger.Warn(LogCyvovelContext.CurrentContext, $"No '/' found after 'tabp' in id: '{id}'");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only warned about, so callers get "" and playback continues.
                logger.Warn(LogCyvovelContext.CurrentContext, $"GetTabNameParam failed for id '{id}': {ex.Message}");
            }

            return tabName;
        }
        /// <summary>
        /// Determines if the specified GuiComponentType corresponds to a visual container type.
        /// </summary>
        /// <param name="guiComponentType">The name of the GUI component type (e.g., "GuiVContainer", "GuiShell").</param>
        /// <returns>
        /// <c>true</c> if the component type represents a container that may hold other GUI elements;
        /// otherwise, <c>false</c>.
        /// </returns>
        public bool IsGuiComponentVContainer(string guiComponentType)
        {
            if (guiComponentType == "GuiVContainer" ||
                guiComponentType == "GuiTabStrip" ||
                guiComponentType == "GuiDialogShell" ||
                guiComponentType == "GuiShell" ||
                guiComponentType == "GuiTableControl" ||
                guiComponentType == "GuiTableColumn")
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Determines if the specified GuiComponentType corresponds to a GUI element 
        /// that can contain a GuiChangeable and GuiValue, such as a text field or checkbox.
        /// </summary>
        /// <param name="guiComponentType">The name of the GUI component type (e.g., "GuiTextField", "GuiCheckBox").</param>
        /// <returns>
        /// <c>true</c> if the component type represents a GUI element that can contain a GuiChangeable and GuiValue;
        /// otherwise, <c>false</c>.
        /// </returns>
        public bool IsGuiComponentTextField(string guiComponentType)
        {
            if (guiComponentType == "GuiTextField" ||
                guiComponentType == "GuiCTextField" ||
                guiComponentType == "GuiPasswordField" ||
                guiComponentType == "GuiOkCodeField" ||
                guiComponentType == "GuiCheckBox")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Determines if the specified GuiComponentType corresponds to a GUI element 
        /// that has RecordInFocus by default.
        /// </summary>
        /// <param name="guiComponentType">The name of the GUI component type (e.g., "GuiTextField", "GuiCTextField" and "GuiPasswordField").</param>
        /// <returns>
        /// <c>true</c> if the component type represents a GUI element that can have default RecordInFocus;
        /// otherwise, <c>false</c>.
        /// </returns>
        public bool IsGuiComponentToRecordInFocus(string guiComponentType)
        {
            if (guiComponentType == "GuiTextField" ||
                guiComponentType == "GuiCTextField" ||
                guiComponentType == "GuiPasswordField" ||
                guiComponentType == "GuiOkCodeField" ||
                guiComponentType == "GuiCheckBox" ||
                guiComponentType == "GuiLabel")
            {
                return true;
            }
            return false;
        }



        /// <summary>
        /// Determines if the specified GUI component type corresponds to a text-based component 
        /// that can contain a readable text value. These components are editable text fields:
        /// GuiTextField, GuiCTextField, and GuiOkCodeField.
        /// </summary>
        /// <param name="guiComponentType">
        /// The name of the GUI component type (e.g., "GuiTextField", "GuiCTextField", "GuiOkCodeField").
        /// </param>
        /// <returns>
        /// <c>true</c> if the component type represents a GUI element that can contain editable text; 
        /// otherwise, <c>false</c>.
        /// </returns>
        public bool IsComponentContainsText(string guiComponentType)
        {
            if (guiComponentType == "GuiTextField" ||
                guiComponentType == "GuiCTextField" ||
                guiComponentType == "GuiOkCodeField")
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Determines if the specified GuiComponentType corresponds to a GUI element 
        /// that can serve as an input field, such as a text field, combo box, or checkbox.
        /// </summary>
        /// <param name="guiComponentType">The name of the GUI component type (e.g., "GuiTextField", "GuiComboBox", or "GuiCheckBox").</param>
        /// <returns>
        /// <c>true</c> if the component type represents an interactive GUI element for user input; 
        /// otherwise, <c>false</c>.
        /// </returns>
        public bool IsGuiComponentInputField(string guiComponentType)
        {
            if (guiComponentType == "GuiTextField" ||
                guiComponentType == "GuiCTextField" ||
                guiComponentType == "GuiPasswordField" ||
                guiComponentType == "GuiComboBox" ||
                guiComponentType == "GuiRadioButton" ||
                guiComponentType == "GuiCheckBox")
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Determines if the specified GuiComponentType corresponds to a window GUI element type, 
        /// such as a main or modal window.
        /// </summary>
        /// <param name="guiComponentType">The name of the GUI component type (e.g., "GuiMainWindow" or "GuiModalWindow").</param>
        /// <returns>
        /// <c>true</c> if the component type represents a GUI window; 
        /// otherwise, <c>false</c>.
        /// </returns>
        public bool IsGuiComponentFrameWindow(string guiComponentType)
        {
            if (guiComponentType == "GuiMainWindow" ||
                guiComponentType == "GuiModalWindow"
                )
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Determines if the specified GuiComponentType corresponds to a visual GUI component 
        /// that can be interacted with directly, such as buttons, labels, checkboxes, or tables.
        /// </summary>
        /// <param name="guiComponentType">The name of the GUI component type (e.g., "GuiButton", "GuiTextField", "GuiCheckBox").</param>
        /// <returns>
        /// <c>true</c> if the component type represents a visual GUI element that supports user interaction; 
        /// otherwise, <c>false</c>.
        /// </returns>
        public bool IsGuiComponentVComponent(string guiComponentType)
        {
            switch (guiComponentType)
            {
                case "GuiPasswordField":
                case "GuiStatusBarLink":
                case "GuiUserArea":
                case "GuiCheckBox":
                case "GuiComboBox":
                case "GuiTitlebar":
                case "GuiRadioButton":
                case "GuiOkCodeField":
                case "GuiDialogShell":
                case "GuiTableColumn":
                case "GuiLabel":
                case "GuiShell":
                case "GuiCTextField":
                case "GuiStatusPane":
                case "GuiTextField":
                case "GuiStatusbar":
                case "GuiTab":
                case "GuiTableControl":
                case "GuiButton":
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Creates a specific <see cref="SAPVComponent"/> subclass based on the GUI component type.
        /// </summary>
        /// <param name="component">The source GUI component from SAP.</param>
        /// <returns>A <see cref="SAPVComponent"/> instance corresponding to the component's type.</returns>
        public SAPVComponent CreateSapComponent(GuiComponent component, List<String> commandList = null)
        {
            string guiComponentType = component.Type;
            // The type is cached before any wrapper is built so it stays readable after the COM
            // object is released.
            SAPComponent._cachedComponentType = guiComponentType; // PLAYER-6482: cache Type before COM release

            SAPVComponent sapComponent;
            switch (guiComponentType)
            {
                case "GuiLabel":
                    sapComponent = new SAPLabel(component as GuiLabel);
                    break;
                case "GuiTab":
                    sapComponent = new SAPTab(component as GuiTab);
                    break;
                case "GuiTabStrip":
                    sapComponent = new SAPTabStrip(component as GuiTabStrip);
                    break;
                case "GuiButton":
                    sapComponent = new SAPButton(component as GuiButton);
                    break;
                case "GuiComboBox":
                    sapComponent = new SAPComboBox(component as GuiComboBox);
                    break;
                case "GuiCheckBox":
                    sapComponent = new SAPCheckBox(component as GuiCheckBox);
                    break;
                case "GuiShell":
                    sapComponent = CreateSapShellByType(component as GuiShell, commandList);
                    break;
                case "GuiMainWindow":
                    sapComponent = new SAPMainWindow(component as GuiMainWindow);
                    break;
                case "GuiTableControl":
                    // Table controls go through the handler so that an existing wrapper can be
                    // reused instead of creating a new one.
                    sapComponent = _sapGuiHandler.GetOrCreateTableControl(component as GuiTableControl);
                    break;
                case "GuiStatusbar":
                    sapComponent = new SAPStatusbar(component as GuiStatusbar);
                    break;
                case "GuiDialogShell":
                    sapComponent = new SAPDialogShell(component as GuiDialogShell);
                    break;
                case "GuiCTextField":
                    sapComponent = new SAPTextField(component as GuiCTextField);
                    break;
                case "GuiTextedit":
                    sapComponent = new SAPTextedit(component as GuiTextedit);
                    break;
                case "GuiOkCodeField":
                    sapComponent = new SapOkCodeField(component as GuiOkCodeField);
                    break;
                case "GuiModalWindow":
                    sapComponent = new SAPModalWindow(component as GuiModalWindow);
                    break;
                case "GuiMenu":
                    sapComponent = new SAPMenu(component as GuiMenu);
                    break;
                case "GuiVComponent":
                    sapComponent = new SAPVComponent(component as GuiVComponent); 
                    break;
                // Password fields share the text field wrapper because both are handled as
                // GuiTextField.
                case "GuiTextField":
                case "GuiPasswordField":
                    sapComponent = new SAPTextField(component as GuiTextField);
                    break;
                case "GuiRadioButton":
                    sapComponent = new SAPRadioButton(component as GuiRadioButton);
                    break;
                // Unlisted types become the generic visual wrapper. A component that is not a
                // GuiVComponent is passed in as null.
                default:
                    sapComponent = new SAPVComponent(component as GuiVComponent); 
                    break;
            }

            return sapComponent;
        }

        /// <summary>
        /// Creates a specific SapShell subclass based on the shell's SubType.
        /// </summary>
        /// <param name="guiShell">The source GUI shell from SAP.</param>
        /// <param name="componentList">The list of component fragments from the scriptRowPath, containing information such as SubType and action.</param>
        /// <returns>A <see cref="SapShell"/> instance corresponding to the shell's SubType.</returns>
        private SapShell CreateSapShellByType(GuiShell guiShell, List<String> componentList)
        {
            var action = "";
            // The command list holds path fragments. Index 1 is the command and index 2 is its
            // argument, which is passed on as the action.
            if (componentList != null && componentList.Count > 2)
            {
                action = componentList[2];
            }
            if (guiShell.SubType == "Tree")
            {
                // A node key is passed only for pressButton, where it sits at index 3.
                var nodeKey = componentList != null && componentList.Count > 3 && componentList[1] == TreeShellCommands.pressButton.ToString() ? componentList[3] : "";
                return new SapTree(guiShell as GuiTree, action,nodeKey);
            }
            else if (guiShell.SubType == "GridView")
            {
                var gridCommand = "";
                //In case GridView we need to check if Customer found resource named like the others like modify, modifyCell, pressHeaderCell and select method
                if (componentList != null && componentList.Count > 2)
                {
                    gridCommand = componentList[1];
                }
                return new SapGridView(guiShell as GuiGridView, action, gridCommand);
            }
            else if (guiShell.SubType == "ApoGrid")
            {
                return new SapApoGrid(guiShell as GuiApoGrid);
            }
            else if (guiShell.SubType == "Calendar")
            {
                return new SapCalendar(guiShell as GuiCalendar);
            }
            else if (guiShell.SubType == "Splitter")
            {
                return new SapSplit(guiShell as GuiSplit);
            }
            else if (guiShell.SubType == "Toolbar")
            {
                bool isFromContextMenu = false;
                // Toolbar actions that came from a context menu are flagged so the wrapper handles
                // them differently from plain button presses.
                if (componentList != null && componentList.Count > 2 && componentList[1] == "selectContextMenuItem")
                {
                    isFromContextMenu = true;
                }
                return new SapToolbar(guiShell as GuiToolbarControl, action, isFromContextMenu);
            }
            else if (guiShell.SubType == "BarChart")
            {
                return new SAPBarChart(guiShell as GuiBarChart);
            }
            else if (guiShell.SubType == "HTMLViewer")
            {
                return new SAP_HTMLViewer(guiShell as GuiHTMLViewer);
            }
            return new SapShell(guiShell);
        }
        /// <summary>
        /// Retrieves the column name and row index from a given ID string that represents a table cell or selection marker.
        /// </summary>
        /// <param name="id">
        /// The identifier string that includes coordinates, typically in the format '...[columnName,rowIndex]'.
        /// </param>
        /// <returns>
        /// A tuple containing:
        /// <list type="bullet">
        /// <item><description><c>ColumnName</c>: The name of the column extracted from the provided ID and name.</description></item>
        /// <item><description><c>RowNumber</c>: The row index parsed from the ID string.</description></item>
        /// </list>
        /// </returns>
        public (string ColumnName, int RowNumber) GetLocationNameInTable(string id, string name)
        {
            // The row is the number between the last comma and the last ']'. For example,
            // "...[MATNR,5]" gives 5. A non-number throws FormatException.
            var start = id.LastIndexOf(',') + 1;
            var end = id.LastIndexOf(']');
            var length = end - start;
            var rowIndex = int.Parse(id.Substring(start, length));

            var columnName = GetNameOfColumn(id, name);

            return (columnName, rowIndex);
        }
        /// <summary>
        /// Extracts the column name from the provided <paramref name="id"/> 
        /// or uses the provided <paramref name="name"/> if it is a full reference.
        /// </summary>
        /// <param name="id">The full GUI component ID, typically containing the column name before an indexer <c>[n,m]</c>.</param>
        /// <param name="name">An optional explicit name for the column. If it contains a slash (<c>/</c>) and the <paramref name="id"/> matches it, this value is returned.</param>
        /// <returns>
        /// The resolved column name if found; otherwise, an empty <see cref="string"/>.
        /// </returns>
        public string GetNameOfColumn(string id, string name)
        {
            // A full column path given as name wins when the Id contains it. This keeps names with
            // slashes from being cut at their last slash.
            if (!string.IsNullOrEmpty(name) && name.Contains('/', StringComparison.Ordinal) && id.Contains(name, StringComparison.Ordinal))
            {
                return name;
            }

            // Otherwise the text between the last '/' and the last '[' is taken. For example,
            // "wnd[0]/usr/tbl/txtCOL[1,2]" gives "txtCOL".
            var start = id.LastIndexOf('/') + 1;
            var end = id.LastIndexOf('[');
            if (start > 0 && end > start)
            {
                return id[start..end].ToString();
            }

            return string.Empty;
        }
        /// <summary>
        /// Searches for the first item whose title ends with or contains the specified column name.
        /// Prioritizes exact suffix match (e.g., "NUT02IN") over partial match (e.g., "NUT02IN_D").
        /// </summary>
        /// <typeparam name="T">The type of items in the collection.</typeparam>
        /// <param name="items">The collection to search through.</param>
        /// <param name="nameSelector">A function that returns the title/name of an item for comparison.</param>
        /// <param name="columnName">The column name to match against items' titles.</param>
        /// <returns>The first item whose title ends with the column name, or the first item whose title contains the column name as a fallback, or null if no match is found.</returns>
        public static T FindByColumnName<T>(IEnumerable<T> items, Func<T, string> nameSelector, string columnName) where T : class
        {
            T bestPartialMatch = null;

            // The first suffix match returns at once. A contains-match is remembered only until a
            // suffix match appears later. An empty columnName matches the first non-null name.
            foreach (var item in items)
            {
                var name = nameSelector(item);
                if (name == null) continue;

                // 1. Exact Suffix Match (Preferred)
                // e.g. "A/B/NUT02IN" ends with "NUT02IN"
                if (name.EndsWith(columnName, StringComparison.Ordinal))
                {
                    return item;
                }

                // 2. Partial Match (Fallback)
                // e.g. "A/B/NUT02IN_D" contains "NUT02IN"
                if (bestPartialMatch == null && name.Contains(columnName, StringComparison.Ordinal))
                {
                    bestPartialMatch = item;
                }
            }

            return bestPartialMatch;
        }
        /// <summary>
        /// Retrieves the row and column indices from a given ID string that represents a table cell or selection marker.
        /// </summary>
        /// <param name="id">
        /// The identifier string that includes coordinates, typically in the format '...[columnIndex,rowIndex]'.
        /// </param>
        /// <returns>
        /// A tuple containing:
        /// <list type="bullet">
        /// <item><description><c>ColumnNumber</c>: The column index parsed from the ID string.</description></item>
        /// <item><description><c>RowNumber</c>: The row index parsed from the ID string.</description></item>
        /// </list>
        /// </returns>
        public (int ColumnNumber,int RowNumber) GetLocationInTable(string id)
        {
            // The format is "[col,row]" taken from the last brackets. For example, "lbl[3,7]"
            // gives column 3 and row 7. A missing comma or bracket makes Substring or Parse throw.
            var start = id.LastIndexOf(',') + 1;
            var end = id.LastIndexOf(']');
            var length = end - start;
            var rowIndex = int.Parse(id.Substring(start, length));

            start = id.LastIndexOf('[') + 1;
            length = id.LastIndexOf(',') - start;
            var columnIndex = int.Parse(id.Substring(start, length));

            return (columnIndex, rowIndex);
        }
        /// <summary>
        /// Returns the appropriate GUI row index for a SAP GUI grid based on column values from the recorded table data.
        /// </summary>
        /// <param name="tableRowData">The list of cell data objects extracted from the script row.</param>
        /// <param name="tableData">The table metadata, including strategy and search conditions.</param>
        /// <param name="guiGridView">The actual <see cref="GuiGridView"/> object from the SAP session.</param>
        /// <param name="sapGridView">The internal SAP GUI grid abstraction used for tracking rows and columns.</param>
        /// <returns>The row index in the SAP GUI grid that matches the recorded values.</returns>
        /// <exception cref="Exception">Thrown when the number of matching rows is unexpected or column/ID is undefined.</exception>
        public int GetGuiRowIndexForGuiGrid(List<CellData> tableRowData, TableData tableData, GuiGridView guiGridView, SapGridView sapGridView)
        {
            // With static column the value that will be sent to scirpt player is the same like to the sctipt row path. 
            // With dynamic column the value that will be sent to scirpt player is the internal coulmn name.
            // But to find the cell you need the column title.
            if (tableData.FindRowStrategy == FindRowStrategy.IndexNumber)
            {
                return tableData.FindRowNumber;

            }
            else if (tableData.FindRowStrategy == FindRowStrategy.ById)
            {
                string idColumnName = "";
                if (tableData.KeyColumnMode == KeyColumnMode.DefaultColumn)
                {
                    // DefaultIdColumnOrder is an index into the cached column list and is
                    // converted to int. An out-of-range value throws.
                    idColumnName = sapGridView.Data[Convert.ToInt32(tableData.DefaultIdColumnOrder)].Header;
                }
                else if (tableData.KeyColumnMode == KeyColumnMode.CustomColumn)
                {
                    // Custom mode requires exactly one recorded cell flagged as the Id cell. Its
                    // header is matched to a grid title ignoring case.
                    string columnTitleOfIdColumn = tableRowData.FirstOrDefault(x => x.IsIdCell).Header;
                    (string ColumnName, string DisplayName, bool IsKey, string Tooltip) columnTechAndTitleAndIsKeyAndTooltip = sapGridView.Data.FirstOrDefault(x => x.DisplayName.ToUpper() == columnTitleOfIdColumn.ToUpper());
                    // When no grid title matches, the Id cell is compared by its recorded column.
                    if (columnTechAndTitleAndIsKeyAndTooltip.ColumnName != null || columnTechAndTitleAndIsKeyAndTooltip.DisplayName != null || columnTechAndTitleAndIsKeyAndTooltip.IsKey || columnTechAndTitleAndIsKeyAndTooltip.Tooltip != null)
                    {
                        idColumnName = columnTechAndTitleAndIsKeyAndTooltip.ColumnName;
                    }
                    else
                    {
                        idColumnName = tableRowData.First(x => x.IsIdCell).Id;
                    }
                }
                return FindRowByValuesForGuiGrid(tableData.ShouldReturnFirstRow, tableRowData.Where(x => x.Id == idColumnName).ToList(), sapGridView, guiGridView);
            }
            else if (tableData.FindRowStrategy == FindRowStrategy.ByCoulmns)
            {
                return FindRowByValuesForGuiGrid(tableData.ShouldReturnFirstRow, tableRowData.Where(x => x.IsEnabled).ToList(), sapGridView, guiGridView);
            }

            // An unknown strategy falls back to row 0.
            return 0;
        }



        /// <summary>
        /// Returns the identifier used by SAP GUI for a column.
        /// If the column is dynamic or name-based (IsColumnNameSelectionExpression or IsColumnNameConfirmedExpression),
        /// it tries to evaluate the expression via cell.Header. If evaluation is not possible (returns empty),
        /// it falls back to cell.Id to preserve existing behavior.
        /// </summary>
        public static string GetGridColumnReference(CellData cell)
        {
            // An empty Id is treated like a dynamic column and resolved through its title. Header
            // takes precedence over DisplayHeader.
            bool isDynamic = IsDynamicColumn(cell);
            if (isDynamic || string.IsNullOrEmpty(cell.Id))
            {
                string normalized = NormalizeColumnName(string.IsNullOrEmpty(cell.Header) ? cell.DisplayHeader : cell.Header);
                if (!string.IsNullOrEmpty(normalized))
                {
                    return normalized;
                }

                // A dynamic column must resolve to a name. A static one with neither title nor Id
                // falls through and returns its empty or null Id.
                if (isDynamic)
                {
                    throw new ArgumentException("The dynamic column name evaluated to an empty value, so the grid column cannot be identified.");
                }
            }

            return cell.Id;
        }

        /// <summary>
        /// Identifies cells carrying a dynamic (expression-based) column title.
        /// </summary>
        public static bool IsDynamicColumn(CellData cell)
        {
            return cell.IsColumnNameSelectionExpression || cell.IsColumnNameConfirmedExpression;
        }

        /// <summary>
        /// Detects the case where a dynamic cell still carries a raw, unevaluated expression as its Header.
        /// Such cells must be skipped silently, preserving the legacy behavior.
        /// </summary>
        private static bool IsUnevaluatedExpression(CellData cell)
        {
            // A header still containing both braces is taken as a raw expression that was never
            // evaluated.
            string header = cell.Header ?? string.Empty;
            return header.Contains('{') && header.Contains('}');
        }

        /// <summary>
        /// Normalizes a dynamically evaluated column title.
        /// In the grid scenario, the expression may return a quoted title (e.g. "'Running Idle time returns'"),
        /// so we strip the surrounding single quotes before comparing with SAP GUI grid column headers.
        /// </summary>
        public static string NormalizeColumnName(string name)
        {
            // Only one pair of enclosing single quotes is removed, and the result is trimmed
            // again. For example, " 'Idle time ' " becomes "Idle time". A single "'" is kept as it
            // is.
            string trimmed = name?.Trim() ?? string.Empty;
            if (trimmed.Length >= 2 && trimmed.StartsWith('\'') && trimmed.EndsWith('\''))
            {
                trimmed = trimmed.Substring(1, trimmed.Length - 2).Trim();
            }
            return trimmed;
        }


        /// <summary>
        /// Resolves the grid key of a cell.
        /// Dynamic cell: when the expression evaluated a duplicate header, the exact SAP GUI column (Id) is used;
        /// otherwise, it falls back to the evaluated title with the second occurrence rule.
        /// Standard cell: lookup by Id → title → partial title (contains).
        /// </summary>
        private string ResolveGridColumnKey(SapGridView sapGridView, CellData cell)
        {
            // A dynamic cell may resolve to a title that appears twice in the grid. The recorded
            // Id then pins the exact column, but only when that Id's column really carries the
            // evaluated title as its display name or tooltip.
            string columnReference = GetGridColumnReference(cell);
            if (IsDynamicColumn(cell)
                && cell.DuplicateHeaderNumber != null && cell.DuplicateHeaderNumber > 0
                && !string.IsNullOrEmpty(cell.Id)
                && sapGridView.Data.Any(c => c.Header == cell.Id
                    && (string.Equals(c.DisplayName, columnReference, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(c.Tooltip, columnReference, StringComparison.OrdinalIgnoreCase))))
            {
                return cell.Id;
            }
            return ResolveColumnKey(sapGridView, columnReference);
        }

        /// <summary>
        /// Resolves a column key (internal Id or visible title) to the technical key used by
        /// GuiGridView.GetCellValue / GetCellTooltip, so cached data populated with the
        /// title is still usable as a GetCellValue column key.
        /// </summary>
        private string ResolveColumnKey(SapGridView sapGridView, string columnIdOrDisplayName)
        {
            // When the column cache is empty, the key is passed through unchanged and GetCellValue
            // decides whether it is valid.
            if (sapGridView.Data.Count == 0)
            {
                return columnIdOrDisplayName;
            }

            // An exact, case-sensitive technical-name match wins over any title match.
            if (sapGridView.Data.Any(c => c.Header == columnIdOrDisplayName))
            {
                return columnIdOrDisplayName;
            }

            (string ColumnName, string DisplayName, bool IsKey, string Tooltip) = sapGridView.Data.FirstOrDefault(c =>
                string.Equals(c.DisplayName, columnIdOrDisplayName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(c.Tooltip, columnIdOrDisplayName, StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault on a tuple yields a tuple whose fields are all null or false when
            // nothing matches. Any non-default field therefore means a real hit.
            if (ColumnName != null || DisplayName != null || IsKey || Tooltip != null)
            {
                return ColumnName;
            }

            (string ColumnName, string DisplayName, bool IsKey, string Tooltip) columnTechAndTitleAndIsKeyAndTooltip = sapGridView.Data.FirstOrDefault(c =>
                string.Equals(c.Header, columnIdOrDisplayName, StringComparison.OrdinalIgnoreCase));
            if (columnTechAndTitleAndIsKeyAndTooltip.ColumnName != null || columnTechAndTitleAndIsKeyAndTooltip.DisplayName != null || columnTechAndTitleAndIsKeyAndTooltip.IsKey || columnTechAndTitleAndIsKeyAndTooltip.Tooltip != null)
            {
                return columnTechAndTitleAndIsKeyAndTooltip.ColumnName;
            }

            // Throwing here, rather than returning the input, keeps an unknown column from being
            // silently read as empty cells.
            throw new ArgumentException("GuiGridView column not found by technical key or title: " + columnIdOrDisplayName);
        }

        /// <summary>
        /// A tooltip read failure returns null instead of throwing, so one unreadable cell only
        /// fails that cell's match.
        /// </summary>
        private static string GetCellTooltipOrNull(GuiGridView guiGridView, int row, string columnKey)
        {
            try
            {
                return guiGridView.GetCellTooltip(row, columnKey);
            }
            catch (Exception ex)
            {
                logger.Debug(LogCyvovelContext.CurrentContext, $"GetCellTooltip failed for row {row} column '{columnKey}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// This decides whether a column holds icons and caches the answer per column key for the
        /// rest of the scan.
        /// </summary>
        private static bool IsIconCell(GuiGridView guiGridView, int row, string columnKey, string cellValue, Dictionary<string, bool> iconColumnCache)
        {
            // The cached answer applies to every later row of the same column, so only the first
            // conclusive row is ever probed.
            if (iconColumnCache.TryGetValue(columnKey, out bool isIconColumn))
            {
                return isIconColumn;
            }

            bool hasIcon;
            try
            {
                hasIcon = !string.IsNullOrEmpty(guiGridView.GetCellIcon(row, columnKey));
            }
            catch (Exception ex)
            {
                logger.Debug(LogCyvovelContext.CurrentContext, $"GetCellIcon failed for row {row} column '{columnKey}': {ex.Message}");
                // A failed GetCellIcon marks the column as a non-icon column for good, so later
                // rows skip the call.
                iconColumnCache[columnKey] = false;
                return false;
            }

            // An empty cell without an icon is inconclusive and is not cached. The next row of the
            // column probes again.
            if (hasIcon || !string.IsNullOrEmpty(cellValue))
            {
                iconColumnCache[columnKey] = hasIcon;
            }

            return hasIcon;
        }

        /// <summary>
        /// Finds the row index in a GuiGridView that matches the specified list of cell values.
        /// </summary>
        /// <param name="isStopWhenFound">If <c>true</c>, the scan terminates upon the first successful match.</param>
        /// <param name="cellsToCompare">The list of cell values extracted from the recorded script.</param>
        /// <param name="sapGridView">The internal SAP GUI grid wrapper tracking columns.</param>
        /// <param name="guiGridView">The actual <see cref="GuiGridView"/> object.</param>
        /// <returns>The zero-based index of the row that matches all provided values.</returns>
        private int FindRowByValuesForGuiGrid(bool isStopWhenFound, List<CellData> cellsToCompare, SapGridView sapGridView, GuiGridView guiGridView)
        {
            List<int> foundRows = new List<int>();
            Dictionary<string, Dictionary<string, ColumnMismatchInfo>> rowsWithMismatches = new Dictionary<string, Dictionary<string, ColumnMismatchInfo>>();
            Dictionary<string, bool> iconColumnCache = new Dictionary<string, bool>();

            // Recorded values wrapped in single quotes are unquoted before comparison. For
            // example, 'ABC' becomes ABC. A value that is a lone quote character is left unchanged
            // because of the length check. This mutates the caller's CellData objects.
            foreach (var cell in cellsToCompare)
            {
                if (cell.Value != null && cell.Value.Length >= 2 && cell.Value.StartsWith("'") && cell.Value.EndsWith("'"))
                {
                    cell.Value = cell.Value.Substring(1, cell.Value.Length - 2);
                }
            }

            // VisibleRowCount is clamped to at least 1 so that an empty or unrendered grid still
            // scrolls row by row instead of never leaving row 0.
            var visibleRowCount = Math.Max(guiGridView.VisibleRowCount, 1);
            var currentFirstVisibleRow = guiGridView.FirstVisibleRow;

            // The log line shows every searched column, with dynamic ones marked, so a mismatch
            // can be traced back to the column key that was actually used.
            logger.Info(LogCyvovelContext.CurrentContext, $"FindRowByValuesForGuiGrid: scanning {sapGridView.RowCount} rows, visibleRowCount={visibleRowCount}, firstVisibleRow={currentFirstVisibleRow}, searching columns: {string.Join(", ", cellsToCompare.Select(c => IsDynamicColumn(c) ? $"{c.Header} (dynamic)" : (string.IsNullOrEmpty(c.Id) ? c.Header : c.Id)))}");

            // Column keys are resolved once per cell and then reused for every row. A resolution
            // failure therefore surfaces on the first row and stops the whole scan.
            Dictionary<CellData, string> cellToColumnKey = new Dictionary<CellData, string>();

            // Rows are scanned one at a time over the whole grid. The grid only serves cell values
            // for rows near its visible window, so the window is moved whenever the current row
            // falls outside it.
            for (int row = 0; row < sapGridView.RowCount; row++)
            {
                // The visible window covers FirstVisibleRow up to FirstVisibleRow +
                // visibleRowCount - 1. For example, with first row 0 and 20 visible rows, row 20
                // triggers a scroll so that row 20 becomes the first visible row.
                if (row < currentFirstVisibleRow || row >= currentFirstVisibleRow + visibleRowCount)
                {
                    guiGridView.FirstVisibleRow = row;
                    currentFirstVisibleRow = row;
                }

                bool isMatch = true;
                Dictionary<string, ColumnMismatchInfo> rowMismatches = new Dictionary<string, ColumnMismatchInfo>();

                foreach (var cell in cellsToCompare)
                {
                    if (!cellToColumnKey.TryGetValue(cell, out string columnKey))
                    {
                        columnKey = ResolveGridColumnKey(sapGridView, cell);
                        cellToColumnKey[cell] = columnKey;
                    }

                    string guiValue = guiGridView.GetCellValue(row, columnKey);
                    // Checkbox cells report "X" when checked. They are mapped to "true" so they
                    // compare like recorded boolean values. Text cells that merely contain "X"
                    // keep their raw value because GetCellType is checked as well.
                    if (guiValue.ToUpper() == "X")
                    {
                        string cellType = guiGridView.GetCellType(row, columnKey);
                        if (cellType == "CheckBox")
                        {
                            // An "x" in lower case on a CheckBox cell becomes "false", because
                            // only the exact upper-case "X" maps to "true".
                            guiValue = guiValue == "X" ? "true" : "false";
                        }
                    }

                    bool isValueMatch = MatchOperatorHelper.MatchValues(cell.Value, guiValue, cell.MatchOperator);

                    // PLAYER-7745: grid icon columns render value "X"; the recorded semantic value lives on the icon tooltip.
                    string matchedValueForMismatch = null;
                    // The tooltip fallback runs only after a direct value mismatch. Icon columns
                    // render a placeholder value, and the recorded meaning sits on the icon
                    // tooltip.
                    if (!isValueMatch && IsIconCell(guiGridView, row, columnKey, guiValue, iconColumnCache))
                    {
                        matchedValueForMismatch = GetCellTooltipOrNull(guiGridView, row, columnKey);
                        // A null tooltip, meaning the read failed, counts as a mismatch instead of
                        // being matched against the recorded value.
                        isValueMatch = matchedValueForMismatch != null && MatchOperatorHelper.MatchValues(cell.Value, matchedValueForMismatch, cell.MatchOperator);
                        if (isValueMatch)
                        {
                            logger.Info(LogCyvovelContext.CurrentContext, $"Row {row} column '{cell.Header}': matched icon tooltip '{matchedValueForMismatch}' (cell value '{guiValue}')");
                        }
                    }

                    if (!isValueMatch)
                    {
                        isMatch = false;
                        logger.Debug(LogCyvovelContext.CurrentContext, $"Row {row} mismatch: column={columnKey}, cellValue='{guiValue}', searching='{cell.Value}', op={cell.MatchOperator}");

                        // The mismatch report prefers the tooltip text when one was read, so users
                        // see the value they actually recorded rather than the icon placeholder.
                        string displayValue = string.IsNullOrEmpty(matchedValueForMismatch) ? (guiValue ?? string.Empty) : matchedValueForMismatch;

                        string displayName = (IsDynamicColumn(cell) || string.IsNullOrEmpty(cell.Header)) ? GetGridColumnReference(cell) : cell.Header;

                        // Mismatches are keyed by display name. Two compared cells that share a
                        // title collapse into a single entry for that row.
                        rowMismatches[displayName] = new ColumnMismatchInfo
                        {
                            ColumnName = displayName,
                            RecordedValue = cell.Value,
                            CurrentValue = displayValue
                        };
                    }
                }

                if (!isMatch && rowMismatches.Count > 0)
                {
                    // Row keys in the mismatch report are 1-based for display. Scanned row 0 is
                    // reported as "1".
                    int rowIndex = row + 1;
                    string rowKey = rowIndex.ToString();
                    rowsWithMismatches[rowKey] = rowMismatches;
                }

                if (isMatch)
                {
                    // When stopping at the first match, no uniqueness check is made and the
                    // earliest matching row wins.
                    if (isStopWhenFound)
                        return row;

                    foundRows.Add(row);

                    // Without stop-on-first, a second matching row aborts the scan immediately, so
                    // the remaining rows are never read.
                    if (foundRows.Count > 1)
                    {
                        throw new Exception("Multiple elements found");
                    }
                }

            }

            // An empty result carries every row's mismatches in the exception so the caller can
            // show why each row failed. An empty cell list matches row 0, because isMatch stays
            // true.
            if (foundRows.Count == 0)
            {
                logger.Error(LogCyvovelContext.CurrentContext, "No matching row found in GuiGrid");
                logger.Info(LogCyvovelContext.CurrentContext, $"Found {rowsWithMismatches.Count} rows with mismatches");
                throw new TableRowNotFoundException("Element not found", rowsWithMismatches);
            }

            return foundRows.FirstOrDefault();
        }


        /// <summary>
        /// Determines the target column ID for interaction with a GUI GridView control.
        /// </summary>
        /// <param name="tableRowData">The complete list of cell data for the current row.</param>
        /// <param name="tableData">Table data containing column selection mode and preset indices.</param>
        /// <param name="guiGridView">The SAP GUI GridView object.</param>
        /// <param name="sapGridView">The wrapper object mapping column titles to technical IDs.</param>
        /// <returns>The target column ID string.</returns>
        public string GetGuiColumnIndexForGuiGrid(List<CellData> tableRowData, TableData tableData, GuiGridView guiGridView, SapGridView sapGridView)
        {
            // In index mode, SelectedColumnIndex must have a value and be within the range of the
            // cached columns. Otherwise indexing throws.
            if (tableData.ColumnSelectionMode == ColumnSelectionMode.ByIndex)
            {
                (string ColumnName, string DisplayName, bool IsKey, string Tooltip) columnTechAndTitleAndIsKeyAndTooltip = sapGridView.Data[tableData.SelectedColumnIndex
                .Value];
                return columnTechAndTitleAndIsKeyAndTooltip.ColumnName;
            }
            else
            {
                // An empty string means no column was selected. Callers must treat "" as "no
                // column".
                CellData selectedColumn = tableRowData?.FirstOrDefault(x => x.IsSelected);
                if (selectedColumn == null)
                {
                    return "";
                }
                // Dynamic (expression-based) column: resolve the evaluated title against the grid,
                // taking the second occurrence into account when duplicates are expected (legacy rule).
                // Unevaluated expressions (table text without grid context) are skipped silently.
                if (IsDynamicColumn(selectedColumn))
                {
                    try
                    {
                        return ResolveGridColumnKey(sapGridView, selectedColumn);
                    }
                    catch (ArgumentException) when (!string.IsNullOrEmpty(selectedColumn.Id) && IsUnevaluatedExpression(selectedColumn))
                    {
                        // keep legacy skip behavior
                    }
                }

                (string ColumnName, string DisplayName, bool IsKey, string Tooltip) columnTechAndTitleAndIsKeyAndTooltip;
                // A duplicate header number means several columns share the title, so the recorded
                // Id is required to pick the right one.
                if (selectedColumn.DuplicateHeaderNumber != null && selectedColumn.DuplicateHeaderNumber > 0)
                {
                    columnTechAndTitleAndIsKeyAndTooltip = sapGridView.Data.FirstOrDefault(x => x.DisplayName.ToUpper() == selectedColumn.Header.ToUpper() && x.Header == selectedColumn.Id);
                }
                else
                {
                    columnTechAndTitleAndIsKeyAndTooltip = sapGridView.Data.FirstOrDefault(x => x.DisplayName.ToUpper() == selectedColumn.Header.ToUpper());
                }
                // Lookup order is display name, then tooltip, then technical Id. All title
                // comparisons ignore case by upper-casing both sides.
                if (string.IsNullOrEmpty(columnTechAndTitleAndIsKeyAndTooltip.ColumnName))
                {
                    columnTechAndTitleAndIsKeyAndTooltip = sapGridView.Data.FirstOrDefault(x => x.Tooltip.ToUpper() == selectedColumn.Header.ToUpper());
                }
                if (string.IsNullOrEmpty(columnTechAndTitleAndIsKeyAndTooltip.ColumnName))
                {
                    if(!string.IsNullOrEmpty(selectedColumn?.Id))
                    {
                        columnTechAndTitleAndIsKeyAndTooltip = sapGridView.Data.FirstOrDefault(x => x.Header == selectedColumn?.Id);
                    }
                }
                // This is the same tuple-default test as above. Only a real match returns a column
                // name.
                if (columnTechAndTitleAndIsKeyAndTooltip.ColumnName != null || columnTechAndTitleAndIsKeyAndTooltip.DisplayName != null || columnTechAndTitleAndIsKeyAndTooltip.IsKey || columnTechAndTitleAndIsKeyAndTooltip.Tooltip != null)
                {
                    return columnTechAndTitleAndIsKeyAndTooltip.ColumnName;
                }
                return "";
            }


        }

        /// <summary>
        /// Extracts [row,column] coordinates from a simple container ID.
        /// </summary>
        /// <param name="useLastBracketPair">
        /// Used for older generated IDs such as ".../shellcont/shell/tabp_src/[0,0]/[0,0]".
        /// </param>
        public bool TryGetRowColumnForSimpleContainer(string id, out int row, out int col, bool useLastBracketPair = false)
        {
            // When false is returned, both row and col stay -1.
            row = col = -1;
            Match match;
            if (useLastBracketPair)
            {
                // Older recordings repeat the coordinates, so only the last pair is the real one.
                // For example, ".../tabp_src/[0,0]/[2,1]" gives row 2 and col 1. Otherwise the
                // first pair is used.
                MatchCollection matches = Regex.Matches(id, @"\[(\d+),(\d+)\]");
                match = matches.Count > 0 ? matches[matches.Count - 1] : Match.Empty;
            }
            else
            {
                match = Regex.Match(id, @"\[(\d+),(\d+)\]");
            }

            if (match.Success)
            {
                // The regex allows only digits, but a very long number still overflows int.Parse.
                row = int.Parse(match.Groups[1].Value);
                col = int.Parse(match.Groups[2].Value);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Determines if a component ID represents a coordinate-based component on the main window.
        /// </summary>
        /// <param name="componentId">Component ID to evaluate.</param>
        /// <param name="activeWindowId">Active window ID from script start.</param>
        /// <returns>True if it's a main window coordinate component.</returns>
        public bool IsMainWindowCoordinateComponent(string componentId, string activeWindowId)
        {
            try
            {
                // Only paths under the main window qualify. A null active window Id returns false.
                if (string.IsNullOrEmpty(componentId) || activeWindowId?.Contains("wnd[0]") != true)
                {
                    return false;
                }

                // Find the last opening bracket that starts the coordinate pattern [row,col]
                int lastBracketIndex = componentId.LastIndexOf("[");
                if (lastBracketIndex < 0)
                {
                    return false;
                }

                // Check if this is a valid coordinate pattern (contains comma)
                var coordinatePart = componentId.Substring(lastBracketIndex);
                if (!coordinatePart.Contains(","))
                {
                    return false;
                }

                // Find the segment before the coordinates
                var beforeCoordinatesIndex = componentId.LastIndexOf("/");
                if (beforeCoordinatesIndex < 0)
                {
                    return false;
                }

                // Check if the segment before coordinates ends with "/usr"
                var componentBeforeCoordinates = componentId.Substring(0, beforeCoordinatesIndex);
                return componentBeforeCoordinates.EndsWith("/usr");
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.CurrentContext, "IsMainWindowCoordinateComponent");
                return false;
            }
        }
        /// <summary>
        /// Retrieves the SAP GUI object tree, using default standard properties.
        /// </summary>
        /// <param name="id">Id of the current session</param>
        /// <returns>
        /// The SAP GUI object tree with standard properties only.
        /// </returns>
        public Root GetObjectTreeStandardPropertiesSafely(string id, string name = "", string type = "")
        {
            return GetObjectTreeSafely(SapGuiProperties.StandardProperties, id, name, type);
        }
        /// <summary>
        /// Retrieves the SAP GUI object tree in JSON format, using standard properties with value.
        /// </summary>
        /// <param name="id">Id of the current session</param>
        /// <returns>
        /// The SAP GUI object tree as a <see cref="string"/>.
        /// </returns>
        public string GetObjectTreeStringStandardPropertiesSafely(string id, string name = "", string type = "")
        {
            return GetObjectTreeStringSafely(SapGuiProperties.StandardPropertiesWithValue, id, name, type);
        }

        /// <summary>
        /// Retrieves the SAP GUI object tree, ensuring the component is found and fully loaded.
        /// </summary>
        /// <param name="arrayOfProps">Standard properties to include in object tree.</param>
        /// <param name="id">Id of the current session to find the GUI component.</param>
        /// <param name="name"></param>
        /// <param name="type"></param>
        /// <returns>
        /// The deserialized SAP GUI object tree.
        /// </returns>
        public Root GetObjectTreeSafely(string[] arrayOfProps, string id, string name = "", string type = "")
        {
            string objectTreeStringSafely = GetObjectTreeStringSafely(arrayOfProps, id, name, type);
            return DeserializeWithLog(objectTreeStringSafely);
        }
        public string GetObjectTreeStringSafely(string[] arrayOfProps, string id, string name = "", string type = "")
        {
            string objectTreeString = "";
            try
            {
                // Exceptions from the direct tree read are ignored on purpose, so that the lookup
                // by name and type can find the component instead.
                objectTreeString = _sapGuiHandler.GuiSession.GetObjectTree(id, arrayOfProps);
            }
            catch (Exception)
            {

            }

            if (string.IsNullOrEmpty(objectTreeString))
            {
                // A component that is not found gives null here, and reading its Id throws.
                GuiComponent guiComponent = GetGuiComponent(id, name, type);
                objectTreeString = _sapGuiHandler.GuiSession.GetObjectTree(guiComponent.Id, arrayOfProps);
                if (string.IsNullOrEmpty(objectTreeString))
                {
                    throw new Exception("Failed Get Object Tree");
                }
            }

            // This check only logs invalid JSON. The string is still repaired and returned either
            // way.
            IsJsonValid(objectTreeString);
            return FixBrokenJson(objectTreeString); //PLAYER-6155
        }

        /// <summary>
        /// Checks whether the given JSON string is valid.
        /// </summary>
        /// <param name="json">The JSON string to validate.</param>
        /// <returns>
        /// <c>true</c> if the JSON string is valid and can be parsed; otherwise, <c>false</c>.
        /// </returns>
        private bool IsJsonValid(string json)
        {
            try
            {
                JsonDocument.Parse(json);
                return true;
            }
            catch (System.Text.Json.JsonException ex)
            {
                logger.Error(LogCyvovelContext.CurrentContext, $"Invalid Json. Error:{ex.Message} StackTrace:{ex.StackTrace} json:{json}");
                return false;
            }
        }
        /// <summary>
        /// Deserializes a JSON string into a <see cref="Root"/> object while logging and propagating deserialization errors.
        /// </summary>
        /// <param name="json">The JSON string representing the SAP GUI object tree.</param>
        /// <returns>A <see cref="Root"/> object representing the deserialized SAP GUI tree.</returns>
        /// <exception cref="JsonReaderException">Thrown if the JSON is malformed or not a valid structure.</exception>
        public Root DeserializeWithLog(string json)
        {
            try
            {
                // Only a JsonReaderException is logged and rethrown. Empty input deserializes to
                // null.
                return JsonConvert.DeserializeObject<Root>(json);
            }
            catch (JsonReaderException jsonEx)
            {
                logger.Error(LogCyvovelContext.CurrentContext, $"Deserialization failed: the JSON structure is invalid Error:{jsonEx.Message} StackTrace:{jsonEx.StackTrace} Json {json}");
                throw;
            }
        }
        /// <summary>
        /// Retrieves the bounding rectangle of the nearest valid ancestor component by walking up the SAP GUI component hierarchy.
        /// </summary>
        /// <returns>A Rectangle representing the screen bounds of the nearest valid ancestor, or null if none found.</returns>
        /// <param name="fullId">The ID of the target element in SAP GUI (e.g., "wnd[0]/usr/txtFIELD", "wnd[0]/usr/btnBUTTON", "wnd[0]/usr/cmb[39,10]").</param>
        public Rectangle? GetRectangleOfParentByTree(string fullId)
        {
            try
            {
                int lastSlashIndex;
                // This walks up one path segment at a time until a component with a positive size
                // is found. For example, "wnd[0]/usr/cmb[39,10]" is tried first, then
                // "wnd[0]/usr".
                while (!string.IsNullOrEmpty(fullId))
                {
                    var component = _sapGuiHandler.GuiSession.FindById(fullId, false) as GuiVComponent;
                    if (component != null && component.Width > 0 && component.Height > 0)
                    {
                        return new Rectangle(component.ScreenLeft, component.ScreenTop, component.Width, component.Height);
                    }

                    lastSlashIndex = fullId.LastIndexOf('/');
                    // The loop stops before the path's first segment. A path starting with '/'
                    // stops before the empty root.
                    if (lastSlashIndex <= 0)
                    {
                        break;
                    }

                    fullId = fullId.Substring(0, lastSlashIndex);
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Fixes broken SAP GUI JSON where extra quotes appear in specific fields.
        /// Currently handles cases like: "Text":""Controls""
        /// </summary>
        public static string FixBrokenJson(string json)
        {
            // Pattern: "Text":""Controls"" -> "Text":"Controls"
            // This handles cases where the JSON has an extra double-quote at the start, and at the end as well
            Regex regex = new Regex(@"""Text""\s*:\s*""""(?<inner>[^""]+?)""""?(?=,|\})");
            return regex.Replace(json, match =>
            {
                string key = "Text";
                string innerValue = match.Groups["inner"].Value;
                // Build as "Text":"innerValue"
                string rebuilt = $"\"{key}\":\"{innerValue}\"";
                logger.Warn(LogCyvovelContext.CurrentContext, $"Fixing invalid JSON field: {match.Value} => {rebuilt}");
                return rebuilt;
            });
        }
        /// <summary>
        /// Recursively finds all child nodes whose ID contains the specified search string.
        /// </summary>
        /// <param name="parent">The root node to start the search.</param>
        /// <param name="searchString">The substring to search within the child ID.</param>
        /// <returns>A list of all matching child nodes.</returns>
        public List<Child> GetAllChildrenWithIdContaining(Child parent, string searchString)
        {
            List<Child> result = new List<Child>();
            // The parent's own Id is tested too. The properties and Id must be present on every
            // node.
            if (parent.properties.Id.Contains(searchString))
            {
                result.Add(parent);
            }
            if (parent.children != null)
            {
                foreach (var child in parent.children)
                {
                    result.AddRange(GetAllChildrenWithIdContaining(child, searchString));
                }
            }
            return result;
        }
        /// <summary>
        /// Recursively finds all child nodes whose type matches the specified type.
        /// </summary>
        /// <param name="parent">The root node to start the search.</param>
        /// <param name="type">The exact type name to match (e.g., "GuiLabel", "GuiButton").</param>
        /// <returns>A list of all matching child nodes.</returns>
        public List<Child> GetAllChildrenWithType(Child parent, string type)
        {
            if (parent == null)
            {
                return new List<Child>();
            } 

            List<Child> result = new List<Child>();
            if (parent.properties.Type == type)
            {
                result.Add(parent);
            }
            if (parent.children != null)
            {
                foreach (var child in parent.children)
                {
                    result.AddRange(GetAllChildrenWithType(child, type));
                }
            }
            return result;
        }
        /// <summary>
        /// Compares two JSON object trees and identifies changes based on node Id.
        /// If a node's Text property has changed, the corresponding component is identified
        /// and written with the new Text value.
        /// </summary>
        /// <param name="session">SAP GuiSession</param>
        /// <param name="startJson">The original (start) JSON object tree root.</param>
        /// <param name="endJson">The modified (end) JSON object tree root.</param>
        /// <returns>A dictionary where the key is the changed SAP GUI component and the value is the command list with the new text value for that component.</returns>
        public Dictionary<SAPVComponent, List<string>> FindChangedComponentsInTree(GuiSession session, Root startJson, Root endJson)
        {
            var changedComponents = new Dictionary<SAPVComponent, List<string>>();

            try
            {
                // Only the first top-level node of each tree is compared. Nodes are matched by Id,
                // and nodes that exist only in the start tree are ignored.
                var endNodes = GetAllChildrenRecursive(endJson.children[0]);
                var startNodes = GetAllChildrenRecursive(startJson.children[0]);

                foreach (var endNode in endNodes)
                {
                    var id = endNode.properties.Id;
                    var endText = endNode.properties.Text;

                    var startNode = startNodes.FirstOrDefault(c => c.properties.Id == id);

                    if (startNode != null)
                    {
                        var startText = startNode.properties.Text;
                        // This is an ordinal string comparison. Null and empty count as a change.
                        if (startText != endText)
                        {
                            logger.Info(LogCyvovelContext.CurrentContext, $"Detected change: {id} | '{startText}' -> '{endText}'");
                            // The command list mimics a recorded set-property step so the created
                            // wrapper treats it as a text write.
                            var commandList = new List<string>()
                            {
                                "SP", "text", endText
                            };
                            var component = CreateSapComponent(session.FindById(id), commandList);
                            // Any exception, including one from a duplicate key, ends the
                            // comparison early. Changes found up to that point are returned.
                            changedComponents.Add(component, commandList);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                logger.Error(LogCyvovelContext.CurrentContext, $"Error comparing JSON components: {ex}");
            }

            return changedComponents;
        }
        /// <summary>
        /// Recursively collects all child nodes from a specified parent node,
        /// including the parent node itself if it is not null.
        /// </summary>
        /// <param name="parent">The root node from which to start collecting children.</param>
        /// <returns>A list of all child nodes in the subtree, including the parent.</returns>
        private List<Child> GetAllChildrenRecursive(Child parent)
        {
            var nodes = new List<Child>();
            if (parent == null) return nodes;

            nodes.Add(parent);
            if (parent.children != null)
            {
                foreach (var child in parent.children)
                {
                    nodes.AddRange(GetAllChildrenRecursive(child));
                }
            }
            return nodes;
        }

        /// <summary>
        /// Recursively searches for all GuiButton children that represent a "collapsed" button.
        /// A button is considered collapsed if its IconName contains "DAAREX".
        /// This is used to find buttons that need to be expanded to reveal hidden child elements.
        /// </summary>
        /// <param name="parent">The root child node to search within.</param>
        /// <returns>A list of child nodes representing collapsed GuiButton elements.</returns>
        public List<Child> GetAllExpandedButtonChildren(Child parent)
        {
            List<Child> result = new List<Child>();
            // The button's IconName must be non-null, or Contains throws.
            if (parent.properties.Type == "GuiButton" &&
                parent.properties.IconName.Contains("DAAREX"))
            {
                result.Add(parent);
            }
            if (parent.children != null)
            {
                foreach (var child in parent.children)
                {
                    result.AddRange(GetAllExpandedButtonChildren(child));
                }
            }
            return result;
        }
        /// <summary>
        /// Converts a list of child nodes into a dictionary where each key is the 
        /// direct parent's name and the value is the corresponding child.
        /// </summary>
        /// <param name="children">List of child nodes to convert.</param>
        /// <returns>A dictionary mapping parent names to their child nodes.</returns>
        public Dictionary<string, Child> GetChildrenWithParentNameDictionary(List<Child> children)
        {
            var childrenByParentName = new Dictionary<string, Child>();
            foreach (var child in children)
            {
                // The key is the name of the node's parent. For example, "wnd[0]/usr/sub1/btnX"
                // gives "sub1". An Id without a slash throws in Substring. Two buttons under
                // equally named parents make Add throw.
                var lastSlash = child.properties.Id.LastIndexOf('/');
                var parentPath = child.properties.Id.Substring(0, lastSlash);

                var parentLastSlash = parentPath.LastIndexOf('/');
                var parentName = parentPath.Substring(parentLastSlash + 1);

                childrenByParentName.Add(parentName, child);
            }
            return childrenByParentName;
        }
        /// <summary>
        /// Iterates through all collapsed expand buttons inside the "usr" container,
        /// presses each button, executes the provided action, and then presses it again to collapse.
        /// </summary>
        /// <param name="onExpanded">Action to execute when a collapsed button is found and pressed.</param>
        /// <returns>True if onExpanded action is completed, false otherwise.</returns>
        public bool IterateExpandButtons(Func<bool> onExpanded)
        {
            Root user = GetUserAreaRoot();
            var usr = user?.children?.FirstOrDefault();
            if (usr == null)
                return false;

            List<Child> allExpandButtons = GetAllExpandedButtonChildren(
                user.children.FirstOrDefault());
            Dictionary<string, Child> childrenWithParentName = GetChildrenWithParentNameDictionary(allExpandButtons);

            // Each section is expanded, the callback searches it, and the section is collapsed
            // again before moving on. Stopping on success leaves that section expanded.
            foreach (KeyValuePair<string, Child> pair in childrenWithParentName)
            {
                var component = GetGuiComponentByIdOrParentName(pair.Value.properties.Id, pair.Value.properties.Name, pair.Value.properties.Type, pair.Key);

                if (component is GuiButton button)
                {
                    button.SetFocus();
                    button.Press();

                    if (onExpanded())
                    {
                        return true;
                    }

                    // The button is looked up again after the callback because pressing it
                    // rebuilds the screen and makes the old reference stale.
                    component = GetGuiComponentByIdOrParentName(pair.Value.properties.Id, pair.Value.properties.Name, pair.Value.properties.Type, pair.Key);
                    var reloadedButton = component as GuiButton;
                    reloadedButton?.SetFocus();
                    reloadedButton?.Press();
                }
            }
            return false;
        }

        /// <summary>
        /// Iterates through all collapsed expand buttons inside the "usr" container,
        /// presses each button, executes the provided action, and then presses it again to collapse.
        /// </summary>
        /// <param name="onExpandedAsync">Action to execute when a collapsed button is found and pressed.</param>
        /// <returns>True if onExpandedAsync action is completed, false otherwise.</returns>
        public async Task<bool> IterateExpandButtonsAsync(Func<Task<bool>> onExpandedAsync)
        {
            Root user = GetUserAreaRoot();
            var usr = user?.children?.FirstOrDefault();
            if (usr == null)
                return false;

            List<Child> allExpandButtons = GetAllExpandedButtonChildren(user.children.FirstOrDefault());
            Dictionary<string, Child> childrenWithParentName = GetChildrenWithParentNameDictionary(allExpandButtons);

            foreach (KeyValuePair<string, Child> pair in childrenWithParentName)
            {
                var component = GetGuiComponentByIdOrParentName(pair.Value.properties.Id, pair.Value.properties.Name, pair.Value.properties.Type, pair.Key);

                if (component is GuiButton button)
                {
                    button.SetFocus();
                    button.Press();

                    if (await onExpandedAsync())
                    {
                        return true;
                    }

                    component = GetGuiComponentByIdOrParentName(pair.Value.properties.Id, pair.Value.properties.Name, pair.Value.properties.Type, pair.Key);
                    var reloadedButton = component as GuiButton;
                    reloadedButton?.SetFocus();
                    reloadedButton?.Press();
                }
            }

            return false;
        }
        /// <summary>
        /// Groups child nodes by their line number extracted from their ID.
        /// </summary>
        /// <param name="parent">Root associate root</param>
        /// <returns>
        /// Returns key pair values: Dictionary where the key is the line number and the value is a List of child nodes matching that line number.
        /// </returns>
        public Dictionary<int, List<Child>> GroupChildrenByLineNumber(Child parent)
        {
            Dictionary<int, List<Child>> groupedChildren = new Dictionary<int, List<Child>>();
            PopulateGroupedChildren(parent, groupedChildren);

            return groupedChildren;
        }
        /// <summary>
        /// Recursively populates a dictionary with child nodes grouped by their line number.
        /// </summary>
        /// <param name="parent">The current node being processed.</param>
        /// <param name="groupedChildren">Dictionary storing children grouped by line number.</param>
        private void PopulateGroupedChildren(Child parent, Dictionary<int, List<Child>> groupedChildren)
        {

            if (parent != null)
            {
                if (parent.properties.Type == "GuiLabel")
                {
                    try
                    {
                        // Only labels whose Id ends in "[col,row]" are grouped. Others throw
                        // inside the coordinate parse and are skipped.
                        int line = GetLocationInTable(parent.properties.Id).RowNumber;

                        if (!groupedChildren.ContainsKey(line))
                            groupedChildren.Add(line, new List<Child>());

                        groupedChildren[line].Add(parent);
                    }
                    catch (Exception)
                    {
                    }
                }
                
                if(parent.children!=null)
                {
                    foreach (var child in parent.children)
                    {
                        PopulateGroupedChildren(child, groupedChildren);   
                    }
                }
            }
        }
        /// <summary>
        /// Get main window id.
        /// </summary>
        /// <returns>Main window id ending with /wnd[0].</returns>
        public string GetMainWindowId()
        {
            return _sapGuiHandler.GuiSession.Id + "/wnd[0]";
        }
        /// <summary>
        /// Determines the appropriate SAP GUI action type based on the provided action string.
        /// </summary>
        /// <param name="action">The GUI action string.</param>
        /// <returns>
        /// The corresponding <see cref="PlayableScriptWebActionType"/> value based on the action:
        /// <list type="bullet">
        /// <item><term>TextInput</term><description>For input actions like modifyCell or text.</description></item>
        /// <item><term>Select</term><description>For actions containing "select", or key/value combo selection.</description></item>
        /// <item><term>Statusbar</term><description>For the status bar display action.</description></item>
        /// <item><term>Click</term><description>For default actions like press, Ok, etc.</description></item>
        /// </list>
        /// </returns>
        internal PlayableScriptWebActionType GetActionType(string action)
        {
            // Order matters. modifyCell and text map to TextInput before the broader "select"
            // substring test can catch them.
            if (action == GridViewShellCommands.modifyCell.ToString() ||
                action == GlobalSapGuiCommands.text.ToString())
            {
                return PlayableScriptWebActionType.TextInput;
            }
            else if (action.Contains("select")
                || action == GuiComboBoxCommands.key.ToString()
                || action == GuiComboBoxCommands.value.ToString()
                )
            {
                return PlayableScriptWebActionType.Select;
            }
            else if (action == GuiStatusbarCommands.ShowStatusBar.ToString())
            {
                return PlayableScriptWebActionType.Statusbar;
            }
            else
            {
                return PlayableScriptWebActionType.Click;
            }
        }
        /// <summary>
        /// Gets the user area root by id.
        /// </summary>
        /// <returns>User area root.</returns>
        internal Root GetUserAreaRoot()
        {
            // The name and type are used only if the direct Id lookup of the user area fails.
            return GetObjectTreeSafely(SapGuiProperties.UserAreaProperties, GetMainWindowId() + "/usr", "usr", "GuiUserArea");
        }
        /// <summary>
        /// Recursively searches a JSON object tree for the first GuiTab node that has children.
        /// </summary>
        /// <param name="token">The JSON token to start the search from.</param>
        /// <returns>The Id of the first GuiTab with children, or <c>null</c> if none is found.</returns>
        public string FindFirstGuiTabWithChildrenId(JToken token)
        {
            if (token == null)
            {
                return null;
            }

            if (token.Type == JTokenType.Object)
            {
                var properties = token["properties"];
                var type = properties?["Type"]?.ToString();
                // A tab counts only when its children key exists. Depth-first order returns the
                // first such tab in document order.
                if (type == "GuiTab" && token["children"] != null)
                {
                    return properties["Id"]?.ToString();
                }
            }

            foreach (var child in token.Children())
            {
                var tabId = FindFirstGuiTabWithChildrenId(child);
                if (tabId != null)
                {
                    return tabId;
                }
            }

            return null;
        }
    }
}
