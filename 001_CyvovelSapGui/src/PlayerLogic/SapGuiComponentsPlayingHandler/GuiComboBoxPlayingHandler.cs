using NLog;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Text;
using static Cyvovel.SapGui.EnumsAndConst.SapGuiCommands;
using Cyvovel.SapGui.PlayerLogic.SapGuiComponentsHandler;
using Cyvovel.SapGui.SapGuiPlayer;
using CyvovelCommon.Player;
using CyvovelCommon.Player.PlayableScript;
using SAPFEWSELib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvovel.SapGui.PlayerLogic.SapGuiComponentsPlayingHandler
{
    /// <summary>
    /// Replays recorded combo box steps by setting the key, the value, or a key of space. Each
    /// outcome is reported as a pass, or as a fail with an error code.
    /// </summary>
    public class GuiComboBoxPlayingHandler : BaseGuiComponentPlayingHandler
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public GuiComboBoxPlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions) : base(sapGuiHandler, sapGuiGlobalFunctions)
        {
        }

        public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
        {
            if (component.Type != "GuiComboBox")
                return false;

            // Only commands that parse as GuiComboBoxCommands are claimed. Enum.TryParse also
            // accepts numeric strings.
            return Enum.TryParse<GuiComboBoxCommands>(instruction.SapGuiCommandType, out _);
        }

        public override async Task<InstructionExecutePluginResult> Handle(GuiComponent component, PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
        {
            var guiComboBox = (GuiComboBox)component;
            if (guiComboBox == null)
            {
                throw new InvalidCastException("Component is not a GuiComboBox");
            }

            SetStageExecutingHandler();

            // The wildcard path applies only to key and value commands whose value was edited and
            // looks like a pattern. Unedited or literal values go through the exact key or value
            // setters below.
            if (IsKeyOrValueCommand(instruction.SapGuiCommandType) && instruction.IsSelectedValueEdited == true && OptionTextMatcher.IsPattern(selectedValue))
            {
                return SelectEntryByWildcard(guiComboBox, selectedValue, instruction.SapGuiCommandType == GuiComboBoxCommands.value.ToString());
            }

            // Enum.Parse throws on names it does not know, so Handle relies on CanHandle having
            // accepted this command first.
            var actionType = Enum.Parse(typeof(GuiComboBoxCommands), instruction.SapGuiCommandType);

            if (actionType is GuiComboBoxCommands action)
            {
                switch (action)
                {
                    case GuiComboBoxCommands.key:
                        // Set the combo box by its entry key, falling back to a direct entry lookup when the platform rejects the key.
                        try
                        {
                            guiComboBox.Key = selectedValue;
                            return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                        }
                        catch (Exception ex)
                        {
                            foreach (dynamic entry in guiComboBox.Entries)
                            {
                                if (string.Equals(entry.key.Trim(), selectedValue.Trim(), StringComparison.OrdinalIgnoreCase))
                                {
                                    guiComboBox.Key = entry.key;
                                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                                }
                            }

                            logger.Error(ex, "Failed to set combo box key: {0}", selectedValue);
                            return InstructionExecutePluginResult.BuildResult(false, $"Key '{selectedValue}' not found in combo box entries.", ErrorCodes.ExceptionThrown);
                        }
                    case GuiComboBoxCommands.value:
                        // Set the combo box by its displayed value, falling back to a direct entry lookup when the platform rejects the value.
                        try
                        {
                            guiComboBox.Value = selectedValue;
                            return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                        }
                        catch (Exception ex)
                        {
                            foreach (dynamic entry in guiComboBox.Entries)
                            {
                                string entryKey = ((string?)entry.Key)?.Trim() ?? "";
                                string entryValue = (string)entry.Value;
                                string selectedText = selectedValue.Trim();

                                // This accepts the displayed text, the trimmed key, or "key text"
                                // as one string, all compared without regard to case.
                                if (string.Equals(entryValue, selectedValue, StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(entryKey, selectedText, StringComparison.OrdinalIgnoreCase)
                                    || string.Equals((entryKey + " " + entryValue), selectedText, StringComparison.OrdinalIgnoreCase))
                                {
                                    // The fallback selects by key whichever field matched, so a
                                    // match on text or on "key text" still sets the entry.
                                    guiComboBox.Key = (string)entry.Key;
                                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                                }
                            }

                            logger.Error(ex, "Failed to set combo box value: {0}", selectedValue);
                            return InstructionExecutePluginResult.BuildResult(false, $"Value '{selectedValue}' not found in combo box entries.", ErrorCodes.ExceptionThrown);
                        }
                    case GuiComboBoxCommands.setKeySpace:
                        guiComboBox.SetKeySpace();
                        return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                }
            }

            // This is reached for any parsed command that has no case in the switch above.
            logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
            return InstructionExecutePluginResult.BuildResult(false, $"Action {instruction.SapGuiCommandType} is not supported for GuiComboBox.", ErrorCodes.UnExpectedError);
        }

        private static bool IsKeyOrValueCommand(string commandType)
        {
            return commandType == GuiComboBoxCommands.key.ToString() || commandType == GuiComboBoxCommands.value.ToString();
        }

        /// <summary>
        /// Resolves a wildcard pattern to exactly one combo box entry and selects it. When several
        /// entries match, the index returned by OptionTextMatcher.FindIndex decides which one is
        /// used.
        /// </summary>
        private static InstructionExecutePluginResult SelectEntryByWildcard(GuiComboBox guiComboBox, string selectedValue, bool matchTextFirst)
        {
            var entryKeys = new List<string>();
            var entryValues = new List<string>();
            foreach (dynamic entry in guiComboBox.Entries)
            {
                entryKeys.Add((string)entry.Key);
                entryValues.Add((string)entry.Value);
            }

            // Each combination is the trimmed key, a space, then the trimmed text. Key " 01" with
            // text "Germany " gives "01 Germany", so a pattern like "01 G*" can match both parts
            // at once.
            var combinationCandidates = entryKeys.Select((key, i) => key?.Trim() + " " + entryValues[i]?.Trim()).ToList();
            var candidateSets = matchTextFirst ? new[] { entryValues, entryKeys, combinationCandidates } : new[] { entryKeys, entryValues, combinationCandidates };
            // The first candidate set with any match wins, so a pattern matching both a key and a
            // text picks by command: value commands try texts, then keys, then combinations. Key
            // commands try keys first. FirstOrDefault yields -1 when no set matches.
            int matchedIndex = candidateSets.Select(candidates => OptionTextMatcher.FindIndex(candidates, selectedValue)).FirstOrDefault(found => found >= 0, -1);
            if (matchedIndex < 0)
            {
                // Only the entry count is logged, not the entry texts.
                logger.Error("No combo box entry matches wildcard '{0}' (entries: {1})", selectedValue, entryKeys.Count);
                return InstructionExecutePluginResult.BuildResult(false, $"No combo box entry matches '{selectedValue}'.", ErrorCodes.ExceptionThrown);
            }

            try
            {
                // The entry is always selected through its key, even when the match came from its
                // text or combination. This works because the three lists share the same index for
                // each entry.
                guiComboBox.Key = entryKeys[matchedIndex];
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to select combo box entry key '{0}' matched by '{1}'", entryKeys[matchedIndex], selectedValue);
                return InstructionExecutePluginResult.BuildResult(false, $"Failed to select the combo box entry matching '{selectedValue}'.", ErrorCodes.ExceptionThrown);
            }

            logger.Info("Combo box wildcard '{0}' matched entry key '{1}'", selectedValue, entryKeys[matchedIndex]);
            return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
        }
    }
}
