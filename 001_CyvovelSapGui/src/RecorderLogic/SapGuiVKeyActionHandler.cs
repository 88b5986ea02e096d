using Cyvovel.SapGui.DataModels;
using Cyvovel.SapGui.EnumsAndConst;
using Cyvovel.SapGui.RecorderLogic.Builders;
using Cyvovel.SapGui.SapGuiObjects;
using Cyvovel.SapGui.SapGuiPlayer;
using Cyvovel.SapGui.Screenshot;
using CyvovelCommon.Player.PlayableScript;
using PlayerLogic.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;

namespace Cyvovel.SapGui.RecorderLogic
{
    /// <summary>
    /// Tracks one F4 value-help selection from opening to closing, holding the chosen field and
    /// value between the two events.
    /// </summary>
    public class SapGuiVKeyActionHandler
    {
        private SapGuiGlobalFunctions m_sapGuiGlobalFunctions;
        private SapGuiInstructionBuilder m_sapGuiInstructionBuilder;
        private IRecorderLogic m_recorderLogic;
        private ScreenshotManagerForSapGui m_screenshotManager;
        private ScreenshotManagerForSapGui m_screenshotManagerForSapGui;
        private ComponentBaseModel currentFocusedComponent;
        private string openedWindowSelectedValue;
        public bool IsF4Clicked { get; private set; }
        public bool FlagRecordInInternalWindow { get; set; }

        public SapGuiVKeyActionHandler(SapGuiGlobalFunctions _sapGuiGlobalFunctions,
            SapGuiInstructionBuilder _sapGuiInstructionBuilder,
            IRecorderLogic _recorderLogic,
            ScreenshotManagerForSapGui _screenshotManager,
            ScreenshotManagerForSapGui _screenshotManagerForSapGui)
        {
            m_sapGuiGlobalFunctions = _sapGuiGlobalFunctions;
            m_sapGuiInstructionBuilder = _sapGuiInstructionBuilder;
            m_recorderLogic = _recorderLogic;
            m_screenshotManager = _screenshotManager;
            m_screenshotManagerForSapGui = _screenshotManagerForSapGui;
            currentFocusedComponent = new ComponentBaseModel();
            FlagRecordInInternalWindow = true;
        }

        /// <summary>
        /// Returns whether the caller must still run its legacy key handling, together with the
        /// steps recorded here; the list can be null.
        /// </summary>
        public (bool legacyLogicNeeded, List<PlayableScriptSapGuiInstruction> instructionsLst) HandleVKeyAction(GuiSessionChangeEntity guiSessionChangeAndAction,
            SapGuiHandler _sapGuiHandler, string previousFocusId, string previousFocusText, string previousFocusType)
        {
            F_Key vKey;
            // A grid F4 arrives as a pressF4 command; any other key comes as a numeric code in the
            // third command entry, which is cast to F_Key.
            if (guiSessionChangeAndAction.CommandList[1] == SapGuiCommands.GridViewShellCommands.pressF4.ToString())
            {
                vKey = F_Key.F4;
            }
            else
                vKey = (F_Key)(Convert.ToInt32(guiSessionChangeAndAction.CommandList[2]));

            var instructionsLst = new List<PlayableScriptSapGuiInstruction>();

            switch (vKey)
            {
                case F_Key.F2:
                    instructionsLst = HandleCloseWindowWithSaveValue(guiSessionChangeAndAction, _sapGuiHandler, previousFocusId, previousFocusText, previousFocusType, "");
                    return (false, instructionsLst);

                case F_Key.F4:
                    // A second F4 while one is still pending starts over only when the main window
                    // (wnd[0]) is active; inside a popup it is ignored and nothing is returned.
                    if (IsF4Clicked)
                    {
                        if (guiSessionChangeAndAction.SAPSession.ActiveWindow.Id.Contains("wnd[0]"))
                        {
                            ResetOpenedWindowParameters();
                        }
                        else
                            return (false, null);
                    }

                    IsF4Clicked = true;
                    // For a grid the focused cell decides the field: its column header becomes the
                    // description and its current value the selected value.
                    if (guiSessionChangeAndAction.SAPComponent.SubType == "GridView")
                    {
                        currentFocusedComponent.ComponentType = guiSessionChangeAndAction.SAPComponent.Type;
                        currentFocusedComponent.ComponentName = guiSessionChangeAndAction.SAPComponent.Name;
                        currentFocusedComponent.ComponentId = guiSessionChangeAndAction.SAPComponent.Id;

                        var allwindowComponentF4 = m_sapGuiGlobalFunctions.GetGuiComponent(currentFocusedComponent.ComponentId, currentFocusedComponent.ComponentName, currentFocusedComponent.ComponentType);
                        var guiGridView = allwindowComponentF4 as SAPFEWSELib.GuiGridView;
                        var sapTable = new SapGridView(guiGridView, null, "", true);
                        var focusedCellColumn = sapTable.CurrentCellColumn;
                        currentFocusedComponent.ControlVisualDesc = sapTable.Data.FirstOrDefault(x => x.Item1 == focusedCellColumn).Item2;
                        openedWindowSelectedValue = guiGridView.GetCellValue(Convert.ToInt32(sapTable.CurrentCellRow), focusedCellColumn);

                    }
                    else
                    {
                        // Outside a grid the session's system focus is the field; its text at the
                        // moment of F4 is kept as the selected value.
                        currentFocusedComponent.ComponentType = guiSessionChangeAndAction.SAPSession.ActiveWindow.SystemFocusType;
                        currentFocusedComponent.ComponentName = guiSessionChangeAndAction.SAPSession.ActiveWindow.SystemFocusName;
                        currentFocusedComponent.ComponentId = guiSessionChangeAndAction.SAPSession.ActiveWindow.SystemFocusId;

                        var allwindowComponentF4 = m_sapGuiGlobalFunctions.GetGuiComponent(currentFocusedComponent.ComponentId, currentFocusedComponent.ComponentName, currentFocusedComponent.ComponentType);
                        var componentF4 = m_sapGuiGlobalFunctions.CreateSapComponent(allwindowComponentF4,null);
                        currentFocusedComponent.ControlVisualDesc = componentF4.ControlVisualDesc;
                        currentFocusedComponent.LabelText = componentF4.LeftLabelText;
                        currentFocusedComponent.LeftLabelType = componentF4.LeftLabelType;

                        openedWindowSelectedValue = guiSessionChangeAndAction.SAPSession.ActiveWindow.SystemFocusText;
                    }

                    //if component is inside table
                    var parentTable = guiSessionChangeAndAction.SAPSession.ActiveWindow.SystemFocusParent as Cyvovel.SapGui.SapGuiObjects.SAPTableControl;
                    if (parentTable != null)
                    {
                        var columnName = m_sapGuiGlobalFunctions.GetNameOfColumn(guiSessionChangeAndAction.SAPSession.ActiveWindow.SystemFocusId, guiSessionChangeAndAction.SAPSession.ActiveWindow.SystemFocusName);
                        // Takes the first column whose key is contained in the focused field's
                        // column name.
                        currentFocusedComponent.ControlVisualDesc = parentTable.Columns.FirstOrDefault(x => columnName.Contains(x.Item1)).Item2.Title;
                    }

                    var openPopUpInstruction = new PlayableScriptSapGuiInstruction(m_screenshotManagerForSapGui);
                    // This step only carries a message; the value itself is recorded when the
                    // popup closes.
                    openPopUpInstruction.MessageTempInstruction = "Selecting " + currentFocusedComponent.ControlVisualDesc;
                    instructionsLst.Add(openPopUpInstruction);
                    // Turns off recording inside the popup so clicks there are not captured as
                    // separate steps.
                    FlagRecordInInternalWindow = false;
                    return (false, instructionsLst);

                //pass the v key action event to the legacy sapguirecorder logic HandleVKeyAction
                default:
                    // Any other key re-enables popup recording and is handed back to the caller's
                    // legacy handling via the true flag.
                    FlagRecordInInternalWindow = true;
                    return (true, instructionsLst);
            }
        }

        /// <summary>
        /// Records the value chosen in a value-help popup as one step with a screenshot, or returns
        /// null when the popup has not been closed.
        /// </summary>
        public List<PlayableScriptSapGuiInstruction> HandleCloseWindowWithSaveValue(GuiSessionChangeEntity guiSessionChangeAndAction,
            SapGuiHandler _sapGuiHandler, string previousFocusId, string previousFocusText, string previousFocusType, string newValue="")
        {
            var instructionsLst = new List<PlayableScriptSapGuiInstruction>();
            // Gives SAP GUI a moment to finish closing the popup before the live active window is
            // checked.
            Thread.Sleep(200);
                    
            // The closing step is only handled while the session event still reports the popup
            // (wnd[1]); otherwise nothing is recorded and null is returned, not an empty list.
            if (!guiSessionChangeAndAction.SAPSession.ActiveWindow.Id.Contains("wnd[1]"))
                return null;

            // The live session must already be back off the popup, so the value is read after the
            // popup has actually closed; if wnd[1] is still active, null is returned.
            if (_sapGuiHandler.GuiSession.ActiveWindow.Id.Contains("wnd[1]"))
                return null;
            // Without a preceding F4 there is no stored field, so the previously focused control
            // is used and the action itself is recorded first as an immediate step.
            if (!IsF4Clicked)
            {
                currentFocusedComponent.ComponentType = previousFocusType;
                currentFocusedComponent.ComponentName = previousFocusText;
                currentFocusedComponent.ComponentId = previousFocusId;
                var componentInstruction = m_sapGuiInstructionBuilder.CreateInstructionForSimpleAction(guiSessionChangeAndAction, SapGuiTableType.None);
                componentInstruction.IsImmediatelyInstruction = true;
                instructionsLst.Add(componentInstruction);
            }

            var allwindowComponent = m_sapGuiGlobalFunctions.GetGuiComponent(currentFocusedComponent.ComponentId, currentFocusedComponent.ComponentName, currentFocusedComponent.ComponentType);

            // For a GuiCTextField an empty newValue is replaced by the text the field now holds,
            // which is the value picked in the popup.
            if (currentFocusedComponent.ComponentType == "GuiCTextField")
            {
                if (string.IsNullOrEmpty(newValue))
                    newValue = new SAPTextField(allwindowComponent as SAPFEWSELib.GuiCTextField).Text;
                openedWindowSelectedValue = newValue;
            }

            var instruction = m_sapGuiInstructionBuilder.CreateInstructionForOpenWindow(currentFocusedComponent, openedWindowSelectedValue, allwindowComponent as SAPFEWSELib.GuiVComponent);
            instruction.Screenshot = m_screenshotManager.Capture(_sapGuiHandler.GuiSession);
            instructionsLst.Add(instruction);
            // Clears the F4 state so the next F4 starts fresh and the recorder's temp queue is
            // emptied.
            ResetOpenedWindowParameters();
            return instructionsLst;
        }

        /// <summary>
        /// Reset Opened Window Parameters when closing
        /// </summary>
        public void ResetOpenedWindowParameters()
        {
            FlagRecordInInternalWindow = true;
            IsF4Clicked = false;

            currentFocusedComponent.ComponentId = "";
            currentFocusedComponent.ComponentName = "";
            currentFocusedComponent.ComponentType = "";
            openedWindowSelectedValue = "";

            m_recorderLogic.PassEventToTempQueue("");
        }
    }
}
