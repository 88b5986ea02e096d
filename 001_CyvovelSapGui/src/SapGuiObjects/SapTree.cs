using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Cyvovel.Infra.IoC;
using Cyvovel.Infra.Log;
using Cyvovel.SapGui.SapGuiPlayer;
using CyvovelCommon.Player.PlayableScript;
using SAPFEWSELib;

namespace Cyvovel.SapGui.SapGuiObjects;

/// <summary>
/// Wraps a GuiTree for playback: captures the node key, its text and the item description once at
/// construction so they can be replayed and highlighted later.
/// </summary>
internal class SapTree : SapShell
{
    private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
    private readonly SapGuiGlobalFunctions _sapGuiGlobalFunctions;

    public object ColumnOrder { get; set; }

    public int HierarchyHeaderWidth { get; set; }

    public string ItemDesc { get; set; } = "";

    public string SelectedNode { get; set; }

    public string? SelectedItemNode { get; set; }

    public string? FocusedNodeKey { get; }

    public string TopNode { get; set; }

    public ETreeType TreeType { get; set; }

    public ESelectionModeType SelectionModeType { get; set; }

    public string NodeKey { get; set; }

    public SapTree(GuiTree guiTree, string nodeKey, string itemName = "")
        : base(guiTree, null)
    {
        _sapGuiGlobalFunctions = IocContainer.Resolve<SapGuiGlobalFunctions>();
        try
        {
            ItemDesc = ResolveItemDesc(guiTree, nodeKey, itemName);
            TreeType = (ETreeType)guiTree.GetTreeType();
            SelectionModeType = (ESelectionModeType)guiTree.GetSelectionMode();
            HierarchyHeaderWidth = guiTree.HierarchyHeaderWidth;
            // A non-empty nodeKey argument wins over whatever the live tree currently reports, for
            // all three node properties.
            SelectedNode = nodeKey != "" ? nodeKey : guiTree.SelectedNode;
            TopNode = guiTree.TopNode;
            SelectedItemNode = nodeKey != "" ? nodeKey : guiTree.SelectedItemNode();
            FocusedNodeKey = nodeKey != "" ? nodeKey : guiTree.GetFocusedNodeKey();
            if (TreeType != ETreeType.ListTree)
            {
                if (TreeType == ETreeType.ColumnTree)
                    ControlVisualDesc = guiTree.GetHierarchyTitle();
                else
                    ControlVisualDesc = guiTree.GetHierarchyTitle();
            }
            // Picks the first non-empty of selected node, selected item node and focused node;
            // when all are empty NodeKey stays null.
            NodeKey = new string[3] { SelectedNode, SelectedItemNode, FocusedNodeKey }.FirstOrDefault(node => !string.IsNullOrEmpty(node));
            ComponentValue = guiTree.GetNodeTextByKey(NodeKey);
            // Some trees keep the visible text in a column item rather than on the node, so fall
            // back to the item text in the last column.
            if (string.IsNullOrWhiteSpace(ComponentValue))
            {
                var lastColumnName = "";
                var list = new List<string>();
                foreach (dynamic columnName in guiTree.GetColumnNames())
                {
                    string name = (string)columnName;
                    list.Add(name);
                }
                // Last() throws on a tree with no columns; the catch below logs it and
                // ComponentValue stays empty.
                lastColumnName = list.Last();

                ComponentValue = guiTree.GetItemText(NodeKey, lastColumnName);
            }
        }
        catch (Exception ex)
        {
            logger.Error(ex, LogCyvovelContext.SapGui);
        }
    }

    /// <summary>
    /// Returns "" when either the item name or the node key is missing; otherwise the first
    /// non-empty trimmed candidate, or the item name itself as the final fallback.
    /// </summary>
    private static string ResolveItemDesc(GuiTree guiTree, string nodeKey, string itemName)
    {
        if (string.IsNullOrEmpty(itemName) || string.IsNullOrEmpty(nodeKey))
        {
            return "";
        }

        Func<string>[] candidates = new Func<string>[]
        {
            // 1) Most explicit: tooltip for this item, often holds the full column/field description.
            () => guiTree.GetItemToolTip(nodeKey, itemName),
            // 2) Fallback: sub-text of the item key. For column items (e.g. "1" + "C"), GetItemText
            //    returns the column label (e.g. "Business object type"), not the cell value.
            () => guiTree.GetItemText(nodeKey, itemName),
            // 3) Last-resort: resolve the column title via the item name (handles column keys too,
            //    e.g. SelectNodeContextMenu row 1 / item "6" => "customizing(SAPGUI)/ Company code").
            () => guiTree.GetColumnTitleFromName(itemName),
        };

        foreach (var candidate in candidates)
        {
            // A failing lookup only skips to the next candidate, so one unsupported call does not
            // hide the others.
            try
            {
                var value = candidate()?.Trim();
                if (!string.IsNullOrEmpty(value))
                {
                    return value;
                }
            }
            catch (Exception exception)
            {
                logger.Debug(LogCyvovelContext.SapGui, $"ResolveItemDesc: lookup failed for item '{itemName}': {exception.Message}");
            }
        }

        return itemName!;
    }

    public override Rectangle GetHighlightRectangle(string key = "", GuiVComponent guiVComponent = null)
    {
        // With no key from the caller or from construction there is no node to measure, so the
        // whole control's rectangle is used.
        if (string.IsNullOrEmpty(key) && string.IsNullOrEmpty(NodeKey))
        {
            return base.GetHighlightRectangle();
        }

        var guiTree = guiVComponent as GuiTree;
        if (guiTree == null)
        {
            // The stored wrapper may be stale, so the live control is fetched again by Id.
            guiTree = _sapGuiGlobalFunctions.GetGuiComponent(Id) as GuiTree;
        }

        if (guiTree == null)
        {
            return base.GetHighlightRectangle();
        }

        if (string.IsNullOrEmpty(key))
        {
            key = NodeKey;
        }

        // Only the part before the first '?' is used as the node key; a '?' at position 0 is kept,
        // since num must be greater than 0.
        int num = key.IndexOf('?');
        if (num > 0)
        {
            key = key.Substring(0, num);
        }

        // Node positions are relative to the tree, so the tree's screen origin is added, e.g. tree
        // at 100,200 and node at 10,40 gives 110,240.
        return new Rectangle(
            guiTree.ScreenLeft + guiTree.GetNodeLeft(key),
            guiTree.ScreenTop + guiTree.GetNodeTop(key),
            guiTree.GetNodeWidth(key),
            guiTree.GetNodeHeight(key));
    }

    /// <summary>
    /// Best-effort: recorded tree-node text in a recorded script may be truncated (SAP shows …), so try
    /// an exact match first, then a prefix match.
    /// Returns the matching node key, or empty string if there are no matches.
    /// When there are multiple matches for the text, takes the first one.
    ///
    /// Each node is compared by its node text (GetNodeTextByKey); when that is empty, the text of the
    /// node's item in the hierarchy column (GetItemText(nodeKey, hierarchyColumn)) is used instead.
    /// </summary>
    public static string FindNodeKeyByApproximateText(GuiTree guiTree, string nodeText)
    {
        if (string.IsNullOrWhiteSpace(nodeText))
        {
            return "";
        }
        // Both sides are normalized the same way, so "A  B" recorded matches "A B" displayed.
        string expected = NormalizeSpaces(nodeText);
        var hierarchyColumn = GetHierarchyColumnName(guiTree);
        // Keyed by node key, so a key repeated in GetAllNodeKeys keeps only its last text.
        var dictionary = new Dictionary<string, string>();
        foreach (dynamic key in guiTree.GetAllNodeKeys())
        {
            string nodeKey = (string)key;
            dictionary[nodeKey] = NormalizeSpaces(GetNodeDisplayText(guiTree, nodeKey, hierarchyColumn));
        }
        List<string> exactMatches = dictionary.Where((KeyValuePair<string, string> x) => x.Value == expected).Select((KeyValuePair<string, string> x) => x.Key).ToList();
        if (exactMatches.Count > 0)
        {
            return FirstKeyOrEmpty(exactMatches, expected);
        }
        // "Company co…" becomes the prefix "Company co"; a value that was only an ellipsis leaves
        // nothing to match and returns "".
        string prefix = RemoveTrailingEllipsis(expected);
        if (prefix.Length == 0)
        {
            return "";
        }
        List<string> prefixMatches = dictionary.Where((KeyValuePair<string, string> x) => x.Value.StartsWith(prefix, StringComparison.Ordinal)).Select((KeyValuePair<string, string> x) => x.Key).ToList();
        return FirstKeyOrEmpty(prefixMatches, prefix);
    }

    /// <summary>
    /// Only tree type 2 has a hierarchy column; it is taken as the last name in GetColumnNames, or
    /// "" when there are none.
    /// </summary>
    private static string GetHierarchyColumnName(GuiTree guiTree)
    {
        if (guiTree.GetTreeType() != (int)ETreeType.ColumnTree)
        {
            return "";
        }
        var columnName = "";
        foreach (dynamic name in guiTree.GetColumnNames())
        {
            columnName = (string)name;
        }
        return columnName;
    }

    private static string GetNodeDisplayText(GuiTree guiTree, string key, string hierarchyColumn)
    {
        string text = guiTree.GetNodeTextByKey(key);
        if (string.IsNullOrWhiteSpace(text) && !string.IsNullOrEmpty(hierarchyColumn))
        {
            text = guiTree.GetItemText(key, hierarchyColumn);
        }
        return text;
    }

    /// <summary>
    /// With several matches the first in node enumeration order is returned and the ambiguity is
    /// logged.
    /// </summary>
    private static string FirstKeyOrEmpty(List<string> matchingKeys, string matchedText)
    {
        if (matchingKeys.Count == 0)
        {
            return "";
        }
        if (matchingKeys.Count > 1)
        {
            logger.Info(LogCyvovelContext.SapGui, $"FindNodeKeyByApproximateText '{matchedText}' matched {matchingKeys.Count} nodes: '{string.Join("','", matchingKeys)}', taking the first");
        }
        logger.Info(LogCyvovelContext.SapGui, $"FindNodeKeyByApproximateText resolved '{matchedText}' to key '{matchingKeys[0]}'");
        return matchingKeys[0];
    }

    /// <summary>
    /// Removes a trailing SAP truncation marker ("…" or "..") so a truncated recorded value can be
    /// matched as a prefix.
    /// </summary>
    private static string RemoveTrailingEllipsis(string text)
    {
        // Two or more trailing dots count as a marker, so "Total.." becomes "Total", while a
        // single trailing period is kept.
        return Regex.Replace(text, "(…|\\.{2,})$", "").TrimEnd();
    }

    /// <summary>
    /// Collapses runs of whitespace into a single space and trims the input, so recorded text compares
    /// against SAP's display text regardless of where SAP places its line-wrap breaks. Tree node text
    /// is single-line cell text, so normalizing spaces is lossless for matching.
    /// </summary>
    private static string NormalizeSpaces(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return "";
        }
        StringBuilder stringBuilder = new StringBuilder(input.Length);
        bool pendingSpace = false;
        foreach (char character in input)
        {
            if (char.IsWhiteSpace(character))
            {
                pendingSpace = true;
                continue;
            }
            // Checking the builder length drops leading whitespace; pending space after the last
            // character is never written, which trims the end.
            if (pendingSpace && stringBuilder.Length > 0)
            {
                stringBuilder.Append(' ');
            }
            pendingSpace = false;
            stringBuilder.Append(character);
        }
        return stringBuilder.ToString();
    }

    public static TreeNodeMatchResult FindNodeKeyForDesc(
        GuiTree guiTree,
        string nodeText,
        string selectedKey,
        MatchOperator matchOperator,
        bool selectFirstMatch)
    {
        var hierarchyColumn = GetHierarchyColumnName(guiTree);
        // A node can appear twice, once with its node text and once with its hierarchy-column
        // text, so either text can match; node text is added even when empty.
        var candidates = new List<KeyValuePair<string, string>>();
        foreach (string nodeKey in guiTree.GetAllNodeKeys())
        {
            candidates.Add(new KeyValuePair<string, string>(nodeKey, guiTree.GetNodeTextByKey(nodeKey)));

            if (!string.IsNullOrEmpty(hierarchyColumn))
            {
                var columnText = guiTree.GetItemText(nodeKey, hierarchyColumn);

                if (!string.IsNullOrEmpty(columnText))
                {
                    candidates.Add(new KeyValuePair<string, string>(nodeKey, columnText));
                }
            }
        }

        var result = TreeNodeMatcher.Match(candidates, nodeText, selectedKey, matchOperator, selectFirstMatch);

        logger.Info(LogCyvovelContext.SapGui, $"FindNodeKeyForDesc nodeText {nodeText} operator {matchOperator} selectedKey {selectedKey} status {result.Status} matchingKeys: '{string.Join("','", result.MatchingKeys)}' resolved key '{result.Key}'");

        return result;
    }
}
