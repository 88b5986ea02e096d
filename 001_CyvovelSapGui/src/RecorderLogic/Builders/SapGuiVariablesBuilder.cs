using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cyvovel.Infra.Log;
using Cyvovel.SapGui.DataModels;
using Cyvovel.SapGui.EnumsAndConst;
using Cyvovel.SapGui.RecorderLogic.SapGuiInstructions;
using CyvovelCommon.Player.PlayableScript;
using NLog;

namespace Cyvovel.SapGui.RecorderLogic.Builders
{
    /// <summary>
    /// Writes the readable step text of an instruction from the CommandDescription of its action
    /// (looked up in the SapGuiCommands enum of the component's type) and keeps the values the
    /// text names as instruction variables: selectedValue (the value played back) and
    /// SAPGUIControlVisualDesc (the control), plus selectedValueDesc and itemDesc where the text
    /// uses them.
    /// </summary>
    public class SapGuiVariablesBuilder
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public const string ControlVisualDescPlaceholder = "SAPGUIControlVisualDesc";
        public const string SelectedValuePlaceholder = "selectedValue";
        public const string SelectedValueDescPlaceholder = "selectedValueDesc";
        public const string ItemDescPlaceholder = "itemDesc";

        /// <summary>
        /// Command enum of each component type; shells are looked up by their sub type.
        /// </summary>
        private static readonly Dictionary<string, Type> CommandsByComponentType = new Dictionary<string, Type>
        {
            { "GuiMainWindow", typeof(SapGuiCommands.WindowCommands) },
            { "GuiModalWindow", typeof(SapGuiCommands.WindowCommands) },
            { "GuiFrameWindow", typeof(SapGuiCommands.WindowCommands) },
            { "GuiButton", typeof(SapGuiCommands.GuiButtonCommands) },
            { "GuiChart", typeof(SapGuiCommands.GuiChartCommands) },
            { "GuiCheckBox", typeof(SapGuiCommands.GuiCheckBoxCommands) },
            { "GuiColorSelector", typeof(SapGuiCommands.GuiColorSelectorCommands) },
            { "GuiComboBox", typeof(SapGuiCommands.GuiComboBoxCommands) },
            { "GuiComboBoxControl", typeof(SapGuiCommands.GuiComboBoxControlCommands) },
            { "GuiDialogShell", typeof(SapGuiCommands.GuiDialogShellCommands) },
            { "GuiEAIViewer2D", typeof(SapGuiCommands.GuiEAIViewer2DCommands) },
            { "GuiInputFieldControl", typeof(SapGuiCommands.GuiInputFieldControlCommands) },
            { "GuiMenu", typeof(SapGuiCommands.GuiMenuCommands) },
            { "GuiNetChart", typeof(SapGuiCommands.GuiNetChartCommands) },
            { "GuiOfficeIntegration", typeof(SapGuiCommands.GuiOfficeIntegrationCommands) },
            { "GuiOkCodeField", typeof(SapGuiCommands.GuiOkCodeFieldCommands) },
            { "GuiRadioButton", typeof(SapGuiCommands.GuiRadioButtonCommands) },
            { "GuiScrollbar", typeof(SapGuiCommands.GuiScrollbarCommands) },
            { "GuiStage", typeof(SapGuiCommands.GuiStageCommands) },
            { "GuiStatusBarLink", typeof(SapGuiCommands.GuiStatusBarLinkCommands) },
            { "GuiStatusbar", typeof(SapGuiCommands.GuiStatusbarCommands) },
            { "GuiTab", typeof(SapGuiCommands.GuiTabCommands) },
            { "GuiTableControl", typeof(SapGuiCommands.GuiTableControlCommands) },
            { "GuiUtils", typeof(SapGuiCommands.GuiUtilsCommands) },
        };

        private static readonly Dictionary<string, Type> CommandsByShellSubType = new Dictionary<string, Type>
        {
            { "GridView", typeof(SapGuiCommands.GridViewShellCommands) },
            { "Tree", typeof(SapGuiCommands.TreeShellCommands) },
            { "Toolbar", typeof(SapGuiCommands.ToolbarShellCommands) },
            { "TextEdit", typeof(SapGuiCommands.TextEditShellCommands) },
            { "Picture", typeof(SapGuiCommands.PictureShellCommands) },
            { "BarChart", typeof(SapGuiCommands.BarChartShellCommands) },
            { "HTMLViewer", typeof(SapGuiCommands.HTMLViewerShellCommands) },
            { "ApoGrid", typeof(SapGuiCommands.GuiApoGridCommands) },
            { "AbapEditor", typeof(SapGuiCommands.GuiAbapEditorCommands) },
        };

        /// <summary>
        /// Fills EvidenceText and the variables of a recorded instruction. A table instruction
        /// uses the cell text; isCheckRowInTable, or a component described from elsewhere
        /// (IsOtherDescription), uses the other text when the action has one.
        /// </summary>
        public void FillEvidenceAndVariables(PlayableScriptSapGuiInstruction instruction, bool isCheckRowInTable = false)
        {
            try
            {
                var description = FindCommandDescription(instruction.Action, instruction.ComponentType, instruction.ComponentSubType);
                string selectedValueDesc = instruction.ComponentValue ?? "";
                string selectedValue = GetSelectedValue(description, instruction.Action, instruction.ComponentType, instruction.CommandArray, selectedValueDesc);
                // A combo box set by key is played by that key; the readable entry stays in the text.
                if (instruction.ComponentType == "GuiComboBox" && instruction.Action == SapGuiCommands.GuiComboBoxCommands.key.ToString())
                {
                    instruction.ComponentValue = selectedValue;
                }

                bool inTable = instruction is PlayableScriptSapGuiComponentInTableInstruction;
                string text = PickText(description, inTable, instruction.IsOtherDescription || isCheckRowInTable);
                if (!string.IsNullOrEmpty(text))
                {
                    instruction.EvidenceText = FillPlaceholders(text, instruction.ControlVisualDesc, selectedValue, selectedValueDesc, instruction.ItemDesc);
                }
                instruction.Variables ??= new List<PlayableScriptVariable>();
                FillVariables(instruction.Variables, text, instruction.ControlVisualDesc, selectedValue, selectedValueDesc, instruction.ItemDesc);
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.Recorder, $"Evidence not built for action {instruction.Action} on {instruction.ComponentId}");
            }
        }

        /// <summary>
        /// Same for an instruction of the script model (built by the AI player): the text goes to
        /// DisplayText. An instruction with table data uses the cell text.
        /// </summary>
        public void FillEvidenceAndVariables(PlayableScriptWebInstruction instruction, bool isCheckRowInTable = false)
        {
            try
            {
                var description = FindCommandDescription(instruction.SapGuiCommandType, instruction.SapGuiComponentType, instruction.SapGuiComponentSubType);
                string selectedValueDesc = instruction.SelectedValue ?? "";
                string selectedValue = GetSelectedValue(description, instruction.SapGuiCommandType, instruction.SapGuiComponentType, instruction.SapGuiCommandValue, selectedValueDesc);

                bool inTable = instruction.TableData != null || instruction.TableRowData != null;
                string text = PickText(description, inTable, isCheckRowInTable);
                if (!string.IsNullOrEmpty(text))
                {
                    instruction.DisplayText = FillPlaceholders(text, instruction.SapGuiControlVisualDesc, selectedValue, selectedValueDesc, "");
                }
                instruction.Variables ??= new List<PlayableScriptVariable>();
                FillVariables(instruction.Variables, text, instruction.SapGuiControlVisualDesc, selectedValue, selectedValueDesc, "");
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.PlaybackAi, $"Evidence not built for action {instruction.SapGuiCommandType}");
            }
        }

        /// <summary>
        /// The CommandDescription of the action: first in the enum of the component's type (or
        /// shell sub type), then in GlobalSapGuiCommands, then in any SapGuiCommands enum. Null
        /// when the action is unknown or its member has no attribute (NoCommand).
        /// </summary>
        public static CommandDescriptionAttribute FindCommandDescription(string action, string componentType, string componentSubType)
        {
            if (string.IsNullOrEmpty(action))
            {
                return null;
            }
            var candidates = new List<Type>();
            if (componentType == "GuiShell" && !string.IsNullOrEmpty(componentSubType) && CommandsByShellSubType.TryGetValue(componentSubType, out var shellCommands))
            {
                candidates.Add(shellCommands);
            }
            if (!string.IsNullOrEmpty(componentType) && CommandsByComponentType.TryGetValue(componentType, out var commands))
            {
                candidates.Add(commands);
            }
            candidates.Add(typeof(SapGuiCommands.GlobalSapGuiCommands));
            candidates.AddRange(typeof(SapGuiCommands).GetNestedTypes().Where(t => t.IsEnum));

            foreach (var enumType in candidates)
            {
                var field = enumType.GetField(action, BindingFlags.Public | BindingFlags.Static);
                if (field != null)
                {
                    return field.GetCustomAttribute<CommandDescriptionAttribute>();
                }
            }
            return null;
        }

        /// <summary>
        /// The value a step plays: the component value; when that is empty and the action takes
        /// its value from the command array, the entry at LocationForUseCommandArray. A combo box
        /// set by key plays the key of its command array.
        /// </summary>
        private static string GetSelectedValue(CommandDescriptionAttribute description, string action, string componentType, List<string> commandArray, string componentValue)
        {
            if (componentType == "GuiComboBox" && action == SapGuiCommands.GuiComboBoxCommands.key.ToString()
                && commandArray != null && commandArray.Count > 2)
            {
                return commandArray[2];
            }
            if (string.IsNullOrEmpty(componentValue) && description != null && description.UseSelectedValue
                && description.LocationForUseCommandArray > 0 && commandArray != null && commandArray.Count > description.LocationForUseCommandArray)
            {
                return commandArray[description.LocationForUseCommandArray];
            }
            return componentValue;
        }

        private static string PickText(CommandDescriptionAttribute description, bool inTable, bool useOtherDescription)
        {
            if (description == null)
            {
                return "";
            }
            if (useOtherDescription && !string.IsNullOrEmpty(description.OtherDescription))
            {
                return description.OtherDescription;
            }
            if (inTable && !string.IsNullOrEmpty(description.CellDescription))
            {
                return description.CellDescription;
            }
            // Grid actions carry only a cell text; it is used for the grid itself as well.
            return !string.IsNullOrEmpty(description.Description) ? description.Description : description.CellDescription ?? "";
        }

        private static string FillPlaceholders(string text, string controlVisualDesc, string selectedValue, string selectedValueDesc, string itemDesc)
        {
            return text
                .Replace("{" + ControlVisualDescPlaceholder + "}", controlVisualDesc ?? "")
                .Replace("{" + SelectedValueDescPlaceholder + "}", selectedValueDesc ?? "")
                .Replace("{" + SelectedValuePlaceholder + "}", selectedValue ?? "")
                .Replace("{" + ItemDescPlaceholder + "}", itemDesc ?? "");
        }

        /// <summary>
        /// selectedValue and SAPGUIControlVisualDesc are always kept; selectedValueDesc and
        /// itemDesc only when the step text uses them. An existing variable is updated.
        /// </summary>
        private static void FillVariables(List<PlayableScriptVariable> variables, string text, string controlVisualDesc, string selectedValue, string selectedValueDesc, string itemDesc)
        {
            SetVariable(variables, SelectedValuePlaceholder, selectedValue);
            SetVariable(variables, ControlVisualDescPlaceholder, controlVisualDesc);
            if (text.Contains("{" + SelectedValueDescPlaceholder + "}"))
            {
                SetVariable(variables, SelectedValueDescPlaceholder, selectedValueDesc);
            }
            if (text.Contains("{" + ItemDescPlaceholder + "}"))
            {
                SetVariable(variables, ItemDescPlaceholder, itemDesc);
            }
        }

        private static void SetVariable(List<PlayableScriptVariable> variables, string name, string value)
        {
            var variable = variables.FirstOrDefault(v => v.Name == name);
            if (variable == null)
            {
                variables.Add(new PlayableScriptVariable { Name = name, Value = value ?? "" });
            }
            else
            {
                variable.Value = value ?? "";
            }
        }
    }
}
