using Cyvovel.SapGui.DataModels;

namespace Cyvovel.SapGui.EnumsAndConst
{
    /// <summary>
    /// Catalogue of recordable actions, one nested enum per control type. Each member name is the
    /// action as recorded, and its CommandDescription holds the readable step text, with
    /// {SAPGUIControlVisualDesc} standing for the control and {selectedValue} for the chosen value.
    /// </summary>
    public class SapGuiCommands
    {
        #region Window
        /// <summary>
        /// Window commands list
        /// </summary>
        public enum WindowCommands
        {
            /// <summary>
            /// Description is the step text for a control on its own. CellDescription is the text
            /// used when the same action happens inside a grid or table cell. OtherDescription is a
            /// third variant, used here for checkboxes in tables and for tables inside tabs.
            /// </summary>
            [CommandDescription("Close window '{SAPGUIControlVisualDesc}'")]
            close,
            [CommandDescription("Press \"{selectedValue}\" in window '{SAPGUIControlVisualDesc}'")]
            sendVKey,
            /// <summary>
            /// An empty CommandDescription marks the member as known but supplies no step text.
            /// NoCommand in GlobalSapGuiCommands carries no attribute at all, so code that reads
            /// the attribute has to handle both cases.
            /// </summary>
            [CommandDescription()]
            popupDialogText,
            [CommandDescription()]
            isPopupDialog
        }
        #endregion Window

        #region GuiApoGrid
        /// <summary>
        /// GuiApoGrid commands list
        /// </summary>
        public enum GuiApoGridCommands
        {
            [CommandDescription("Press Enter in \"{SAPGUIControlVisualDesc}\"")]
            pressEnter,
            /// <summary>
            /// UseSelectedValue marks actions whose step needs the chosen value.
            /// LocationForUseCommandArray is 4 here and 3 for the find actions and HTML events, so
            /// each action fixes its own position in a command array. Keep the number in step with
            /// the code that splits that array.
            /// </summary>
            [CommandDescription(Description = "Enter \"{selectedValue}\" in the '{SAPGUIControlVisualDesc}' column", CellDescription = "Enter \"{selectedValue}\" in the '{SAPGUIControlVisualDesc}' column", UseSelectedValue = true, LocationForUseCommandArray = 4)]
            setCellValue,
            /// <summary>
            /// Several members share the same text, for example selectCell and doubleClickCell next
            /// to their GridViewShell counterparts. Texts are matched by member and enum, not by
            /// wording, so changing one text leaves the others as they are.
            /// </summary>
            [CommandDescription(Description = "Click cell \"{selectedValue}\" on \"{SAPGUIControlVisualDesc}\"", CellDescription = "Click on \"{selectedValue}\" value in the '{SAPGUIControlVisualDesc}' column")]
            selectCell,
            [CommandDescription(Description = "Deselect cell on \"{SAPGUIControlVisualDesc}\"", CellDescription = "Deselect the '{SAPGUIControlVisualDesc}' cell")]
            deselectCell,
            [CommandDescription(Description = "Double-click cell \"{selectedValue}\" on \"{SAPGUIControlVisualDesc}\"", CellDescription = "Double-click on \"{selectedValue}\" value in the '{SAPGUIControlVisualDesc}' column")]
            doubleClickCell,
            [CommandDescription(Description = "Select row in \"{SAPGUIControlVisualDesc}\"", CellDescription = "Select row \"{selectedValue}\" in grid")]
            selectRow,
            [CommandDescription(Description = "Deselect row in \"{SAPGUIControlVisualDesc}\"", CellDescription = "Deselect row \"{selectedValue}\" in grid")]
            deselectRow,
            [CommandDescription(Description = "Select column \"{selectedValue}\" in grid", CellDescription = "Select column \"{selectedValue}\" in grid")]
            selectColumn,
            [CommandDescription(Description = "Deselect column \"{selectedValue}\" in grid", CellDescription = "Deselect column \"{selectedValue}\" in grid")]
            deselectColumn,
            [CommandDescription(Description = "Click on 'Select All'", CellDescription = "Click on 'Select All'")]
            selectAll,
            [CommandDescription(Description = "Click on 'Clear Selection'", CellDescription = "Click on 'Clear Selection'")]
            clearSelection,
            [CommandDescription(UseSelectedValue = true, Description = "Scroll \"{SAPGUIControlVisualDesc}\" to row \"{selectedValue}\"")]
            firstVisibleRow,
            [CommandDescription(UseSelectedValue = true, Description = "Scroll \"{SAPGUIControlVisualDesc}\" to column \"{selectedValue}\"")]
            firstVisibleColumn,
            [CommandDescription(Description = "Open the context menu on \"{SAPGUIControlVisualDesc}\"")]
            contextMenu,
            /// <summary>
            /// contextMenu and showContextMenu produce the same step text. Both names stay because
            /// each one is a separate recorded action name.
            /// </summary>
            [CommandDescription(Description = "Open the context menu on \"{SAPGUIControlVisualDesc}\"")]
            showContextMenu,
            [CommandDescription(UseSelectedValue = true, Description = "Select menu \"{selectedValue}\" in \"{SAPGUIControlVisualDesc}\"")]
            selectContextMenuItem,
            [CommandDescription(UseSelectedValue = true, Description = "Select menu \"{selectedValue}\" in \"{SAPGUIControlVisualDesc}\"")]
            selectContextMenuItemByText,
            [CommandDescription(UseSelectedValue = true, Description = "Select menu at position \"{selectedValue}\" in \"{SAPGUIControlVisualDesc}\"")]
            selectContextMenuItemByPosition,
            [CommandDescription(Description = "Find row in \"{SAPGUIControlVisualDesc}\" that contains \"{selectedValue}\"", UseSelectedValue = true, LocationForUseCommandArray = 3)]
            findRowByCells,
            [CommandDescription(Description = "Find column in \"{SAPGUIControlVisualDesc}\" that contains \"{selectedValue}\"", UseSelectedValue = true, LocationForUseCommandArray = 3)]
            findColumnByCells,
            [CommandDescription(Description="Cut the selected cells in \"{SAPGUIControlVisualDesc}\"")]
            cut,
            [CommandDescription(Description="Cancel the cut in \"{SAPGUIControlVisualDesc}\"")]
            cancelCut,
        }
        #endregion GuiApoGrid

        #region GuiButton
        /// <summary>
        /// GuiButton commands list
        /// </summary>
        public enum GuiButtonCommands
        {
            [CommandDescription(Description = "Press button \"{SAPGUIControlVisualDesc}\"", CellDescription = "Press Button \"{selectedValue}\" in the '{SAPGUIControlVisualDesc}' column", UseSelectedValue = true)]
            press
        }
        #endregion GuiButton

        #region GuiChart
        /// <summary>
        /// GuiChart commands list
        /// </summary>
        public enum GuiChartCommands
        {
            [CommandDescription("Value change \"{SAPGUIControlVisualDesc}\"")]
            valueChange
        }
        #endregion GuiChart

        #region GuiCheckBox
        /// <summary>
        /// GuiCheckBox commands list
        /// </summary>
        public enum GuiCheckBoxCommands
        {
            /// <summary>
            /// The double space in OtherDescription is part of the text and appears as it is in the
            /// generated step.
            /// </summary>
            [CommandDescription(Description = "Set the {SAPGUIControlVisualDesc} checkbox", CellDescription = "Set the '{SAPGUIControlVisualDesc}' column", OtherDescription = "Set  the '{SAPGUIControlVisualDesc}' checkbox in table")]
            selected,
            [CommandDescription(Description = "Unset the {SAPGUIControlVisualDesc} checkbox", CellDescription = "Unset the '{SAPGUIControlVisualDesc}' column", OtherDescription = "Unset  the '{SAPGUIControlVisualDesc}' checkbox in table")]
            Unselected
        }
        #endregion GuiCheckBox

        #region GuiColorSelector
        /// <summary>
        /// GuiColorSelector commands list
        /// </summary>
        public enum GuiColorSelectorCommands
        {
            [CommandDescription("Change selection in \"{SAPGUIControlVisualDesc}\" ")]
            changeSelection
        }
        #endregion GuiColorSelector

        #region GuiComboBox
        /// <summary>
        /// GuiComboBox commands list
        /// </summary>
        public enum GuiComboBoxCommands
        {
            /// <summary>
            /// {selectedValueDesc} is a third placeholder, holding the readable form of the chosen
            /// key.
            /// </summary>
            [CommandDescription(Description = "Select {selectedValueDesc} in {SAPGUIControlVisualDesc} - Value key: \"{selectedValue}\" ", CellDescription = "Select {selectedValueDesc} in the {SAPGUIControlVisualDesc} column - Value key: \"{selectedValue}\"")]
            key,
            [CommandDescription(Description = "Select value \"{selectedValue}\" in {SAPGUIControlVisualDesc}", CellDescription = "Select value \"{selectedValue}\" in the '{SAPGUIControlVisualDesc}' column")]
            value,
            [CommandDescription(Description = "Enter \"{selectedValue}\" in {SAPGUIControlVisualDesc}", CellDescription = "Enter \"{selectedValue}\" in the '{SAPGUIControlVisualDesc}' column")]
            setKeySpace
        }
        #endregion GuiComboBox

        #region GuiComboBoxControl
        /// <summary>
        /// GuiComboBoxControl commands list
        /// </summary>
        public enum GuiComboBoxControlCommands
        {
            [CommandDescription("Selected on \"{SAPGUIControlVisualDesc}\"")]
            fireSelected
        }
        #endregion GuiComboBoxControl

        #region GuiDialogShell
        /// <summary>
        /// GuiDialogShell commands list
        /// </summary>
        public enum GuiDialogShellCommands
        {
            [CommandDescription("Close window \"{SAPGUIControlVisualDesc}\"")]
            close
        }
        #endregion GuiDialogShell

        #region GuiEAIViewer2D
        /// <summary>
        /// GuiEAIViewer2D commands list
        /// </summary>
        public enum GuiEAIViewer2DCommands
        {
            [CommandDescription("Play script in \"{SAPGUIControlVisualDesc}\" ")]
            annotationTextRequest
        }
        #endregion GuiEAIViewer2D

        #region GuiInputFieldControl
        /// <summary>
        /// GuiInputFieldControl commands list
        /// </summary>
        public enum GuiInputFieldControlCommands
        {
            [CommandDescription("Submit \"{SAPGUIControlVisualDesc}\" ")]
            submit
        }
        #endregion GuiInputFieldControl

        #region GuiMenu
        /// <summary>
        /// GuiMenu commands list
        /// </summary>
        public enum GuiMenuCommands
        {
            [CommandDescription("Select '{SAPGUIControlVisualDesc}' menu")]
            select
        }
        #endregion GuiMenu

        #region GuiNetChart
        /// <summary>
        /// GuiNetChart commands list
        /// </summary>
        public enum GuiNetChartCommands
        {
            [CommandDescription("Send data \"{SAPGUIControlVisualDesc}\"")]
            sendData
        }
        #endregion GuiNetChart

        #region GuiOfficeIntegration
        /// <summary>
        /// GuiOfficeIntegration commands list
        /// </summary>
        public enum GuiOfficeIntegrationCommands
        {
            [CommandDescription("Set document in '{SAPGUIControlVisualDesc}'")]
            setDocument,
            [CommandDescription("Close document  in \"{SAPGUIControlVisualDesc}\" ")]
            closeDocument,
            [CommandDescription("Save document \"{selectedValue}\" in \"{SAPGUIControlVisualDesc}\" ")]
            saveDocument
        }
        #endregion GuiOfficeIntegration

        #region GuiOkCodeField
        /// <summary>
        /// GuiOkCodeField commands list
        /// </summary>
        public enum GuiOkCodeFieldCommands
        {
            [CommandDescription("Press F1")]
            pressF1,
            [CommandDescription("Enter transaction code \"{selectedValue}\"")]
            text
        }
        #endregion GuiOkCodeField

        #region GuiRadioButton
        /// <summary>
        /// GuiRadioButton commands list
        /// </summary>
        public enum GuiRadioButtonCommands
        {
            [CommandDescription(UseSelectedValue = true, Description = "select \"{selectedValue}\" in '{SAPGUIControlVisualDesc}'", CellDescription = "select \"{selectedValue}\" in the '{SAPGUIControlVisualDesc}' column")]
            select,
            /// <summary>
            /// select and selected differ only in the case of their Description. Both are kept
            /// because each name can be recorded.
            /// </summary>
            [CommandDescription(UseSelectedValue = true, Description = "Select \"{selectedValue}\" in the '{SAPGUIControlVisualDesc}'", CellDescription = "select \"{selectedValue}\" in the '{SAPGUIControlVisualDesc}' column")]
            selected
        }
        #endregion GuiRadioButton

        #region GuiScrollbar
        /// <summary>
        /// GuiScrollbar commands list
        /// </summary>
        public enum GuiScrollbarCommands
        {
            [CommandDescription()]
            position
        }
        #endregion GuiScrollbar

        #region GuiStage
        /// <summary>
        /// GuiStage commands list
        /// </summary>
        public enum GuiStageCommands
        {
            [CommandDescription("Double-click on \"{SAPGUIControlVisualDesc}\"")]
            doubleClick,
            [CommandDescription("Select items on \"{SAPGUIControlVisualDesc}\"")]
            selectItems
        }
        #endregion GuiStage

        #region GuiStatusBarLink
        /// <summary>
        /// GuiStatusBarLink commands list
        /// </summary>
        public enum GuiStatusBarLinkCommands
        {
            [CommandDescription()]
            press
        }
        #endregion GuiStatusBarLink

        #region GuiStatusbar
        /// <summary>
        /// GuiStatusbar commands list
        /// </summary>
        public enum GuiStatusbarCommands
        {
            [CommandDescription("Double-click on the status bar. Message \"{SAPGUIControlVisualDesc}\"")]
            doubleClick,
            [CommandDescription()]
            createSupportMessageClick,
            [CommandDescription()]
            serviceRequestClick,
            /// <summary>
            /// This step text uses only {selectedValueDesc} and the control placeholder, not
            /// {selectedValue}.
            /// </summary>
            [CommandDescription(Description = "Validate message no. \"{selectedValueDesc}\" ('{SAPGUIControlVisualDesc}')")]
            ShowStatusBar
        }
        #endregion GuiStatusbar

        #region GuiTab
        /// <summary>
        /// GuiTab commands list
        /// </summary>
        public enum GuiTabCommands
        {
            [CommandDescription("Scroll to the left tab \"{SAPGUIControlVisualDesc}\"")]
            scrollToLeft,
            [CommandDescription("Select tab \"{SAPGUIControlVisualDesc}\"")]
            select
        }
        #endregion GuiTab

        #region GuiTableControl
        /// <summary>
        /// GuiTableControl commands list
        /// </summary>
        public enum GuiTableControlCommands
        {
            [CommandDescription(Description = "Select row \"{selectedValue}\" in '{SAPGUIControlVisualDesc}' table", CellDescription = "Select row \"{selectedValue}\" in '{SAPGUIControlVisualDesc}' table", OtherDescription = "Select row \"{selectedValue}\" in the table in '{SAPGUIControlVisualDesc}' tab")]
            getAbsoluteRow,
            [CommandDescription()]
            getCell,
            [CommandDescription()]
            selectContextMenuItem,
            /// <summary>
            /// getAbsoluteRowUnselect is not a name the client records itself. It is a separate
            /// member so that a row unselect gets its own step text.
            /// </summary>
            [CommandDescription(Description = "Unselect row \"{selectedValue}\" in '{SAPGUIControlVisualDesc}' table", CellDescription = "Unselect row \"{selectedValue}\" in '{SAPGUIControlVisualDesc}' table", OtherDescription = "Unselect row \"{selectedValue}\" in the table in '{SAPGUIControlVisualDesc}' tab")]
            getAbsoluteRowUnselect,
            [CommandDescription("Deselect all columns in '{SAPGUIControlVisualDesc}' table", OtherDescription = "Deselect all culomn  in the table in '{SAPGUIControlVisualDesc}' tab")]
            deselectAllColumns,
            [CommandDescription()]
            configureLayout,
            [CommandDescription()]
            selectAllColumns,
            /// <summary>
            /// selectCulomn and unselectCulomn are spelled this way in the member names. Renaming
            /// them changes the member names that code and stored data match against.
            /// </summary>
            [CommandDescription(Description = "Select culomn \"{selectedValue}\" in '{SAPGUIControlVisualDesc}' table", CellDescription = "Select column \"{selectedValue}\" in '{SAPGUIControlVisualDesc}' table", OtherDescription = "Select culomn \"{selectedValue}\" in the table in '{SAPGUIControlVisualDesc}' tab")]
            selectCulomn,
            [CommandDescription(Description = "Unselect culomn \"{selectedValue}\" in '{SAPGUIControlVisualDesc}' table", CellDescription = "Unselect column \"{selectedValue}\" in '{SAPGUIControlVisualDesc}' table", OtherDescription = "Unselect culomn \"{selectedValue}\" in the table in '{SAPGUIControlVisualDesc}' tab")]
            unselectCulomn
        }
        #endregion GuiTableControl

        #region GuiAbapEditor
        /// <summary>
        /// GuiAbapEditor commands list
        /// </summary>
        public enum GuiAbapEditorCommands
        {
            [CommandDescription("Select menu \"{selectedValue}\" in \"{SAPGUIControlVisualDesc}\"")]
            selectContextMenuItem,
            [CommandDescription("Sort '{SAPGUIControlVisualDesc}' ")]
            sortSelectedLines,
            [CommandDescription("Comment selected lines on \"{SAPGUIControlVisualDesc}\"")]
            commentSelectedLines,
            [CommandDescription("Insert tab in \"{SAPGUIControlVisualDesc}\"")]
            insertTab,
            [CommandDescription("Insert text in \"{SAPGUIControlVisualDesc}\"")]
            insertText,
            [CommandDescription("Save file in \"{SAPGUIControlVisualDesc}\"")]
            saveToFile,
            [CommandDescription("Scroll To line on \"{SAPGUIControlVisualDesc}\"")]
            scrollToLine,
            [CommandDescription("Switches Caps Lock \"{SAPGUIControlVisualDesc}\"")]
            toggleCapsLock,
            [CommandDescription("Uncomment selected lines on \"{SAPGUIControlVisualDesc}\"")]
            uncommentSelectedLines
        }
        #endregion GuiAbapEditor

        #region GuiTextEdit
        /// <summary>
        /// TextEditShellCommands commands list
        /// </summary>
        public enum TextEditShellCommands
        {
            [CommandDescription("Set selection indexes \"{SAPGUIControlVisualDesc}\"")]
            setSelectionIndexes,
        }
        #endregion GuiTextEdit

        #region GridViewShell
        /// <summary>
        /// GridViewShell commands list
        /// </summary>
        public enum GridViewShellCommands
        {
            [CommandDescription(CellDescription = "Click on \"{selectedValue}\" value in the '{SAPGUIControlVisualDesc}' column ")]
            currentCellRow,
            [CommandDescription(Description = "Set current cell \"{SAPGUIControlVisualDesc}\"", CellDescription = "Click on \"{selectedValue}\" value in the '{SAPGUIControlVisualDesc}' column")]
            setCurrentCell,
            [CommandDescription(CellDescription = "Select row in grid")]
            selectedRows,
            [CommandDescription(Description = "Double-click cell \"{selectedValue}\" on \"{SAPGUIControlVisualDesc}\"", CellDescription = "Double-click on \"{selectedValue}\" value in the '{SAPGUIControlVisualDesc}' column")]
            doubleClickCurrentCell,
            [CommandDescription(CellDescription = "Enter \"{selectedValue}\" in the '{SAPGUIControlVisualDesc}' column")]
            modifyCell,
            [CommandDescription(CellDescription = "Current cell on \"{selectedValue}\" in the '{SAPGUIControlVisualDesc}' column")]
            currentCellColumn,
            [CommandDescription(CellDescription = "Press 'Enter' on \"{selectedValue}\" value in the '{SAPGUIControlVisualDesc}' column")]
            pressEnter,
            [CommandDescription(CellDescription = "select \"{selectedValue}\" value in the '{SAPGUIControlVisualDesc}' column")]
            modifyCheckbox,
            /// <summary>
            /// The "Unset" members here and in the tree enum are separate names so that clearing a
            /// value gets its own step text, apart from setting it.
            /// </summary>
            [CommandDescription(CellDescription = "Unset the '{SAPGUIControlVisualDesc}' column")]
            modifyCheckboxUnset,
            [CommandDescription(CellDescription = "Press 'F4' on \"{selectedValue}\" value in the '{SAPGUIControlVisualDesc}' column")]
            pressF4,
            [CommandDescription(Description = "Click cell \"{selectedValue}\" on \"{SAPGUIControlVisualDesc}\"", CellDescription = "Click on \"{selectedValue}\" value in the '{SAPGUIControlVisualDesc}' column")]
            clickCurrentCell,
            [CommandDescription(CellDescription = "Click on 'Select All'")]
            selectAll,
            [CommandDescription(CellDescription = "Click on 'Clear Selection'")]
            clearSelection,
            [CommandDescription(UseSelectedValue = true, Description = "Click on button \"{selectedValue}\" in the \"{SAPGUIControlVisualDesc}\" toolbar")]
            pressToolbarContextButton,
            [CommandDescription(UseSelectedValue = true, Description = "Click on button \"{selectedValue}\" in the \"{SAPGUIControlVisualDesc}\" toolbar")]
            pressToolbarButton,
            [CommandDescription(UseSelectedValue = true, Description = "Select menu \"{selectedValue}\" in \"{SAPGUIControlVisualDesc}\" the toolbar")]
            selectContextMenuItem,
            [CommandDescription(Description = "Select context menu \"{selectedValue}\" in \"{SAPGUIControlVisualDesc}\" the toolbar")]
            contextMenu,
            [CommandDescription(Description = "Press button cell \"{selectedValue}\" on \"{SAPGUIControlVisualDesc}\"", CellDescription = "Press button in the '{SAPGUIControlVisualDesc}' column")]
            pressButtonCurrentCell,
            [CommandDescription(Description = "Select column \"{selectedValue}\" in grid", CellDescription = "Select column \"{selectedValue}\" in grid")]
            selectColumn,
            [CommandDescription(Description = "Deselect column \"{selectedValue}\" in grid", CellDescription = "Deselect column \"{selectedValue}\" in grid")]
            deselectColumn,
            [CommandDescription(CellDescription = "Delete selected rows in grid")]
            deleteRows,
            [CommandDescription(Description = "Apply changes in grid", CellDescription = "Apply changes in grid")]
            triggerModified
        }
        #endregion GridViewShell

        #region GuiUtils
        /// <summary>
        /// GuiUtils commands list
        /// </summary>
        public enum GuiUtilsCommands
        {
            [CommandDescription("Close file \"{selectedValue}\"")]
            closeFile,
            [CommandDescription("Open file \"{selectedValue}\"")]
            openFile,
            [CommandDescription("Write file \"{selectedValue}\"")]
            write,
            [CommandDescription("Write file \"{selectedValue}\"")]
            writeLine
        }
        #endregion GuiUtils

        #region GlobalSapGuiCommands
        /// <summary>
        /// Global Sap Gui commands list
        /// </summary>
        public enum GlobalSapGuiCommands
        {
            /// <summary>
            /// NoCommand has no attribute. It acts as the "no action" value, and as the first
            /// member it is also the enum's default (0).
            /// </summary>
            NoCommand,
            [CommandDescription()]
            DumpState,
            [CommandDescription(Description = "Click on '{SAPGUIControlVisualDesc}'", CellDescription = "Click on \"{selectedValue}\" in the '{SAPGUIControlVisualDesc}' column")]
            systemFocus,
            [CommandDescription()]
            Visualize,
            [CommandDescription(Description = "Enter \"{selectedValue}\" in '{SAPGUIControlVisualDesc}'", CellDescription = "Enter \"{selectedValue}\" in the '{SAPGUIControlVisualDesc}' column")]
            text,
            [CommandDescription()]
            caretPosition,
        }
        #endregion GlobalSapGuiCommands

        #region property commands
        /// <summary>
        /// Filter event commands list
        /// </summary>
        public enum FilterEventCommands
        {
            setFocus,
            resizeWorkingPane,
            caretPosition,
            selectionInterval,
            focusDate,
            topNode,
            verticalScrollbar,
            maximize,
            restore,
            dockerPixelSize,
            hierarchyHeaderWidth,
            horizontalScrollbar,
            firstVisibleDate,
            ensureVisibleHorizontalItem,
            firstVisibleRow,
            firstVisibleColumn,
            setColSize,
            columns,
            setRowSize
        }
        #endregion property commands

        #region HTMLViewerShellCommands
        /// <summary>
        /// HTMLViewerShell commands list
        /// </summary>
        public enum HTMLViewerShellCommands
        {
            [CommandDescription("Context menu on \"{SAPGUIControlVisualDesc}\" ")]
            contextMenu,
            [CommandDescription(LocationForUseCommandArray = 3, UseSelectedValue = true, Description = "Click on \"{SAPGUIControlVisualDesc}\" ")]
            sapEvent,
            [CommandDescription(LocationForUseCommandArray = 3, UseSelectedValue = true, Description = "Enter \"{selectedValue}\" in \"{SAPGUIControlVisualDesc}\" ")]
            sapEventEnterValue
        }
        #endregion HTMLViewerShellCommands

        #region PictureShellCommands
        /// <summary>
        /// Picture shell commands list
        /// </summary>
        public enum PictureShellCommands
        {
            [CommandDescription("Double-click on picture \"{SAPGUIControlVisualDesc}\"")]
            doubleClickPictureArea
        }
        #endregion PictureShellCommands

        #region ToolbarShellCommands
        /// <summary>
        /// Toolbar shell commands list
        /// </summary>
        public enum ToolbarShellCommands
        {
            [CommandDescription(UseSelectedValue = true, Description = "Click on button \"{selectedValue}\" in \"{SAPGUIControlVisualDesc}\" toolbar")]
            pressContextButton,
            [CommandDescription(UseSelectedValue = true, Description = "Select menu \"{selectedValue}\" in \"{SAPGUIControlVisualDesc}\" toolbar")]
            selectContextMenuItem,
            [CommandDescription(UseSelectedValue = true, Description = "Click on button \"{selectedValue}\" in \"{SAPGUIControlVisualDesc}\" toolbar")]
            pressButton
        }
        #endregion ToolbarShellCommands

        #region TreeShellCommands
        /// <summary>
        /// Tree shell commands list
        /// </summary>
        public enum TreeShellCommands
        {
            [CommandDescription(UseSelectedValue = true, Description = "Select node \"{selectedValue}\" in the \"{SAPGUIControlVisualDesc}\" tree")]
            selectNode,
            [CommandDescription(UseSelectedValue = true, Description = "Expand node \"{selectedValue}\" in the \"{SAPGUIControlVisualDesc}\" tree")]
            expandNode,
            [CommandDescription(UseSelectedValue = true, Description = "Collapse node \"{selectedValue}\" in the \"{SAPGUIControlVisualDesc}\" tree")]
            collapseNode,
            [CommandDescription(UseSelectedValue = true, Description = "Press Key \"{selectedValue}\" in the \"{SAPGUIControlVisualDesc}\" tree")]
            pressKey,
            [CommandDescription(UseSelectedValue = true, Description = "Select node \"{selectedValue}\" in the \"{SAPGUIControlVisualDesc}\" tree")]
            selectItem,
            [CommandDescription(UseSelectedValue = true, Description = "Double-click node \"{selectedValue}\" in the \"{SAPGUIControlVisualDesc}\" tree")]
            doubleClickNode,
            [CommandDescription(UseSelectedValue = true, Description = "Select node \"{selectedValue}\" in the \"{SAPGUIControlVisualDesc}\" tree")]
            selectedNode,
            [CommandDescription(UseSelectedValue = true, Description = "Double-click node \"{selectedValue}\" in the \"{SAPGUIControlVisualDesc}\" tree")]
            doubleClickItem,
            [CommandDescription(UseSelectedValue = true, Description = "Click on link \"{selectedValue}\" in the \"{SAPGUIControlVisualDesc}\" tree")]
            clickLink,
            [CommandDescription(UseSelectedValue = true, Description = "Click menu node \"{selectedValue}\" in the \"{SAPGUIControlVisualDesc}\" tree")]
            nodeContextMenu,
            /// <summary>
            /// This is the only tree action with UseSelectedValue set to false, although its text
            /// still contains {selectedValue}.
            /// </summary>
            [CommandDescription(UseSelectedValue = false, Description = "Select menu \"{selectedValue}\" in the \"{SAPGUIControlVisualDesc}\" tree")]
            selectContextMenuItem,
            [CommandDescription(UseSelectedValue = true, Description = "Set the checkbox of node \"{selectedValue}\" in the \"{SAPGUIControlVisualDesc}\" tree")]
            changeCheckbox,
            [CommandDescription(UseSelectedValue = true, Description = "Unset the checkbox of node \"{selectedValue}\" in the \"{SAPGUIControlVisualDesc}\" tree")]
            changeCheckboxUnset,
            /// <summary>
            /// {itemDesc} appears only here. Whatever fills the placeholders must also supply it,
            /// or the text stays as written.
            /// </summary>
            [CommandDescription(UseSelectedValue = true, Description = "Press button \"{itemDesc}\" on node \"{selectedValue}\" in the \"{SAPGUIControlVisualDesc}\" tree")]
            pressButton
        }
        #endregion TreeShellCommands

        #region BarChartShell
        /// <summary>
        /// Bar Chart Shell commands list
        /// </summary>
        public enum BarChartShellCommands
        {
            [CommandDescription("Send Data \"{selectedValue}\" in the \"{SAPGUIControlVisualDesc}\" bar chart")]
            sendData
        }
        #endregion BarChartShell
    }
}
