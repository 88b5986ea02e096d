// Stand-in for the AI model endpoint (Gemini generateContent): computes each reply from the request.
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace GeminiStub
{
    /// <summary>
    /// Works out the reply text of a generateContent request. The kind of request is told by the
    /// reply format its system instruction asks for (BririTia's prompt texts); the answer is
    /// computed from the user parts: the action description, the screen JSON (inline after
    /// "JSON:" or as the text of an uploaded file), the grid rows or the instruction text.
    /// </summary>
    public static class ModelAnswers
    {
        private static readonly string[] InputTypes = { "GuiTextField", "GuiCTextField", "GuiPasswordField", "GuiOkCodeField" };
        private static readonly string[] WindowTypes = { "GuiMainWindow", "GuiModalWindow", "GuiFrameWindow" };
        private static readonly string[] ContainerTypes =
        {
            "GuiUserArea", "GuiToolbar", "GuiTitlebar", "GuiMenubar", "GuiContainerShell", "GuiCustomControl",
            "GuiSimpleContainer", "GuiScrollContainer", "GuiTabStrip", "GuiSplitterContainer", "GuiDockShell", "GuiSplitterShell"
        };
        private static readonly HashSet<string> StopWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "the", "a", "an", "in", "on", "of", "to", "into", "at", "for", "with", "and", "or", "from", "by", "as", "is", "it", "its",
            "this", "that", "then", "please", "field", "value", "text", "enter", "type", "set", "write", "fill", "put", "press", "click",
            "select", "choose", "pick", "check", "uncheck", "tick", "untick", "unset", "button", "tab", "menu", "checkbox", "box", "radio",
            "double", "row", "number", "column", "cell", "capture", "get", "read", "validate", "verify", "open", "go"
        };
        private static readonly Regex Quoted = new Regex("'([^']+)'|\"([^\"]+)\"");
        private static readonly Regex CellId = new Regex(@"\[(\d+),(\d+)\]$");

        public static string Answer(JObject request)
        {
            var system = string.Concat(request.SelectTokens("systemInstruction.parts[*].text").Select(t => (string)t));
            var texts = request.SelectTokens("contents[*].parts[*].text").Select(t => (string)t).ToList();

            if (system.Contains("\"isTable\""))
            {
                return DetectTable(texts);
            }
            if (system.Contains("{\"row\""))
            {
                return IdentifyRow(texts);
            }
            if (system.Contains("\"found\""))
            {
                return ExtractValue(string.Join("\n", texts));
            }
            if (system.Contains("\"valid\""))
            {
                return Validate(string.Join("\n", texts));
            }
            if (system.Contains("JSON array"))
            {
                return SplitIntoSteps(texts);
            }
            if (system.Contains("\"iconName\""))
            {
                return LocateComponent(texts, system.Contains("Pick the GuiShell"), system.Contains("To read a field's value"));
            }
            throw new InvalidOperationException("The AI model stand-in knows no reply format asked for by this system instruction");
        }

        /// <summary>
        /// The text after "Action Description:" (up to "JSON:"), without the quotes wrapped around
        /// it, and the screen JSON after "JSON:" or in a part that is a JSON text (an uploaded file).
        /// </summary>
        private static (string Description, string Json) ReadQuery(List<string> texts)
        {
            const string descriptionMarker = "Action Description:";
            const string jsonMarker = "\nJSON:";
            var query = texts.FirstOrDefault(t => t.Contains(descriptionMarker)) ?? throw new InvalidOperationException("No 'Action Description:' in the request");
            var description = query.Substring(query.IndexOf(descriptionMarker) + descriptionMarker.Length);
            string json = null;
            var jsonStart = description.IndexOf(jsonMarker);
            if (jsonStart >= 0)
            {
                json = description.Substring(jsonStart + jsonMarker.Length).Trim();
                description = description.Substring(0, jsonStart);
            }
            description = description.Trim();
            if (description.Length > 1 && description.StartsWith("'") && description.EndsWith("'"))
            {
                description = description.Substring(1, description.Length - 2);
            }
            json ??= texts.FirstOrDefault(t => t != query && (t.TrimStart().StartsWith("{") || t.TrimStart().StartsWith("[")));
            return (description, json);
        }

        private static List<string> QuotedValues(string text) =>
            Quoted.Matches(text).Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();

        private static List<string> Words(string text) =>
            Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]+").Cast<Match>().Select(m => m.Value).ToList();

        /// <summary>The words of a description that can name a component: quoted values and filler removed.</summary>
        private static List<string> KeyWords(string description) =>
            Words(Quoted.Replace(description, " ")).Where(w => !StopWords.Contains(w)).Distinct().ToList();

        private static string Prop(JObject props, string name) =>
            props?.Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Value?.ToString() ?? "";

        /// <summary>Every component of the tree ("properties" objects), in document order.</summary>
        private static List<JObject> Components(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new List<JObject>();
            }
            return JToken.Parse(json).SelectTokens("$..properties").OfType<JObject>().ToList();
        }

        private static HashSet<string> NamingWords(JObject component) =>
            new HashSet<string>(Words(string.Join(" ", Prop(component, "Text"), Prop(component, "Name"), Prop(component, "ToolTip"),
                Prop(component, "DefaultToolTip"), Prop(component, "IconName"))));

        private static string Label(JObject component)
        {
            var type = Prop(component, "Type");
            var candidates = InputTypes.Contains(type) || type == "GuiComboBox"
                ? new[] { Prop(component, "ToolTip"), Prop(component, "DefaultToolTip"), Prop(component, "Name") }
                : new[] { Prop(component, "Text"), Prop(component, "ToolTip"), Prop(component, "DefaultToolTip"), Prop(component, "Name") };
            return candidates.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c))?.Trim() ?? "";
        }

        /// <summary>
        /// Scores a component against the description: 4 per key word found in its text, name,
        /// tooltips or icon, 2 when its whole text appears in the description, 1 when its type fits
        /// the kind of action the description asks for.
        /// </summary>
        private static int Score(JObject component, string description, List<string> keyWords, List<string> values)
        {
            var matches = keyWords.Count(NamingWords(component).Contains);
            if (matches == 0)
            {
                return 0;
            }
            var score = matches * 4;
            var text = Prop(component, "Text").Trim();
            if (text.Length > 0 && description.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score += 2;
            }
            var allWords = Words(description);
            var type = Prop(component, "Type");
            if ((values.Count > 0 && (InputTypes.Contains(type) || type == "GuiComboBox"))
                || ((allWords.Contains("press") || allWords.Contains("click") || allWords.Contains("button")) && type == "GuiButton")
                || (allWords.Contains("tab") && type == "GuiTab")
                || ((allWords.Contains("check") || allWords.Contains("uncheck") || allWords.Contains("checkbox")) && type == "GuiCheckBox")
                || (allWords.Contains("radio") && type == "GuiRadioButton")
                || (allWords.Contains("menu") && type == "GuiMenu"))
            {
                score += 1;
            }
            return score;
        }

        private static bool IsCandidate(JObject component, List<string> descriptionWords)
        {
            var type = Prop(component, "Type");
            if (ContainerTypes.Contains(type))
            {
                return false;
            }
            return !WindowTypes.Contains(type) || descriptionWords.Any(w => w is "close" or "window" or "popup" or "dialog");
        }

        private static string Action(JObject component, string description, List<string> values)
        {
            var words = Words(description);
            var type = Prop(component, "Type");
            var subType = Prop(component, "SubType");
            var isDouble = words.Contains("double");
            if (InputTypes.Contains(type)) return "text";
            switch (type)
            {
                case "GuiButton": return "press";
                case "GuiCheckBox": return words.Any(w => w is "uncheck" or "untick" or "unset" or "deselect" or "unselect" or "clear") ? "Unselected" : "selected";
                case "GuiRadioButton":
                case "GuiTab":
                case "GuiMenu": return "select";
                case "GuiComboBox": return "value";
                case "GuiMainWindow":
                case "GuiModalWindow":
                case "GuiFrameWindow": return words.Contains("close") ? "close" : "sendVKey";
                case "GuiShell":
                    if (string.Equals(subType, "Tree", StringComparison.OrdinalIgnoreCase)) return isDouble ? "doubleClickNode" : words.Contains("expand") ? "expandNode" : "selectNode";
                    if (string.Equals(subType, "ApoGrid", StringComparison.OrdinalIgnoreCase)) return values.Count > 0 ? "setCellValue" : "selectRow";
                    if (string.Equals(subType, "Toolbar", StringComparison.OrdinalIgnoreCase)) return "pressButton";
                    return words.Contains("toolbar") ? "pressToolbarButton" : isDouble ? "doubleClickCurrentCell" : "setCurrentCell";
                default: return "systemFocus";
            }
        }

        private static string Result(JObject component, string action, string field, string value, string location, string error) =>
            new JObject
            {
                ["id"] = Prop(component, "Id"),
                ["type"] = Prop(component, "Type"),
                ["name"] = Prop(component, "Name"),
                ["subType"] = Prop(component, "SubType"),
                ["action"] = action,
                ["field"] = field,
                ["value"] = value,
                ["iconName"] = Prop(component, "IconName"),
                ["location"] = location,
                ["error"] = error
            }.ToString(Newtonsoft.Json.Formatting.None);

        private static string NotFound() => Result(null, "", "", "", "", "Component not found");

        /// <summary>
        /// Locator, execution and capture requests: the best-matching component (for a value to
        /// enter or to read, the input field of a matched label), the command for its type, the
        /// quoted value. A table query (a JSON object) goes to the table cell; a trailing
        /// " - row number n" moves a table cell to row n.
        /// </summary>
        private static string LocateComponent(List<string> texts, bool shellOnly, bool capture)
        {
            var (description, json) = ReadQuery(texts);
            var components = Components(json);
            if (description.StartsWith("{"))
            {
                return LocateTableCell(JObject.Parse(description), components, shellOnly);
            }

            int? rowNumber = null;
            var rowSuffix = Regex.Match(description, @" - row number (\d+)$");
            if (rowSuffix.Success)
            {
                rowNumber = int.Parse(rowSuffix.Groups[1].Value);
                description = description.Substring(0, rowSuffix.Index);
            }

            var values = QuotedValues(description);
            var best = BestMatch(description, components, values, shellOnly);
            if (best == null)
            {
                return NotFound();
            }

            var field = Label(best);
            var bestType = Prop(best, "Type");
            if ((values.Count > 0 || capture) && !InputTypes.Contains(bestType) && bestType is not ("GuiComboBox" or "GuiShell" or "GuiCheckBox" or "GuiRadioButton"))
            {
                // A label was matched: act on (or read) its field, the input with the same Name or else the next input.
                var name = Prop(best, "Name");
                var index = components.IndexOf(best);
                var input = components.FirstOrDefault(c => InputTypes.Contains(Prop(c, "Type")) && name.Length > 0 && Prop(c, "Name") == name)
                            ?? components.Skip(index + 1).FirstOrDefault(c => InputTypes.Contains(Prop(c, "Type")) || Prop(c, "Type") == "GuiComboBox");
                if (input != null)
                {
                    field = Prop(best, "Text").Trim().Length > 0 ? Prop(best, "Text").Trim() : field;
                    best = input;
                }
            }

            var location = "";
            var cell = CellId.Match(Prop(best, "Id"));
            if (cell.Success)
            {
                if (rowNumber != null)
                {
                    var rowId = CellId.Replace(Prop(best, "Id"), $"[{cell.Groups[1].Value},{rowNumber}]");
                    best = components.FirstOrDefault(c => Prop(c, "Id") == rowId) ?? best;
                    cell = CellId.Match(Prop(best, "Id"));
                }
                location = $"{cell.Groups[2].Value},{cell.Groups[1].Value},{Prop(best, "Name")}";
            }

            return Result(best, Action(best, description, values), field, values.FirstOrDefault() ?? "", location, "");
        }

        private static JObject BestMatch(string description, List<JObject> components, List<string> values, bool shellOnly)
        {
            var keyWords = KeyWords(description);
            var descriptionWords = Words(description);
            var candidates = components.Where(c => IsCandidate(c, descriptionWords) && (!shellOnly || Prop(c, "Type") == "GuiShell")).ToList();
            var scored = candidates.Select(c => (Component: c, Score: Score(c, description, keyWords, values))).Where(s => s.Score > 0).ToList();
            if (scored.Count == 0)
            {
                // The shell prompts are about the grid or tree on the screen even when the words name only its content.
                return shellOnly ? candidates.FirstOrDefault() : null;
            }
            var top = scored.Max(s => s.Score);
            return scored.First(s => s.Score == top).Component;
        }

        /// <summary>
        /// Table requests: the column is the cell column whose title or name best matches the
        /// words of "text"; the row is "rowNumber", or for KeyColumnUniqueValue the row whose cell
        /// in "keyColumn" holds "keyValue". Without table cells the grid shell is picked.
        /// </summary>
        private static string LocateTableCell(JObject query, List<JObject> components, bool shellOnly)
        {
            var text = (string)query["text"] ?? "";
            var values = QuotedValues(text);
            var cells = components.Where(c => CellId.IsMatch(Prop(c, "Id"))).ToList();
            if (cells.Count == 0 || shellOnly)
            {
                var shell = BestMatch(text, components, values, true);
                if (shell == null)
                {
                    return NotFound();
                }
                var keyWords = KeyWords(text);
                var column = keyWords.Count > 0 ? keyWords.Last() : "";
                return Result(shell, Action(shell, text, values), column, values.FirstOrDefault() ?? (string)query["keyValue"] ?? "", "", "");
            }

            var columnCell = BestMatch(text, cells, values, false);
            if (columnCell == null)
            {
                return NotFound();
            }
            var columnIndex = CellId.Match(Prop(columnCell, "Id")).Groups[1].Value;

            var row = -1;
            if ((string)query["rowSelectionMethod"] == "KeyColumnUniqueValue")
            {
                var keyColumnCell = BestMatch((string)query["keyColumn"] ?? "", cells, new List<string>(), false);
                var keyColumnIndex = keyColumnCell == null ? null : CellId.Match(Prop(keyColumnCell, "Id")).Groups[1].Value;
                var keyCell = cells.FirstOrDefault(c => CellId.Match(Prop(c, "Id")).Groups[1].Value == keyColumnIndex
                                                        && string.Equals(Prop(c, "Text").Trim(), ((string)query["keyValue"] ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
                if (keyCell != null)
                {
                    row = int.Parse(CellId.Match(Prop(keyCell, "Id")).Groups[2].Value);
                }
            }
            else if (!int.TryParse((string)query["rowNumber"], out row))
            {
                row = 0;
            }

            var target = cells.FirstOrDefault(c => CellId.Match(Prop(c, "Id")) is var m && m.Groups[1].Value == columnIndex && m.Groups[2].Value == row.ToString());
            if (target == null)
            {
                return NotFound();
            }
            return Result(target, Action(target, text, values), Label(columnCell), values.FirstOrDefault() ?? "", $"{row},{columnIndex},{Prop(target, "Name")}", "");
        }

        /// <summary>
        /// {"isTable": true} when the description names a column seen in the screen JSON: the
        /// title or name of a table cell column (ids ending in [column,row]), or a column title
        /// under a grid shell.
        /// </summary>
        private static string DetectTable(List<string> texts)
        {
            var (description, json) = ReadQuery(texts);
            var components = Components(json);
            var columns = components.Where(c => CellId.IsMatch(Prop(c, "Id")))
                .SelectMany(c => new[] { Prop(c, "ToolTip"), Prop(c, "DefaultToolTip"), Prop(c, "Name") })
                .Concat(JToken.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json).SelectTokens("$..properties").OfType<JObject>()
                    .Where(c => Prop(c, "Type") == "GuiShell")
                    .SelectMany(shell => shell.Parent.Parent["children"]?.SelectTokens("$..properties").OfType<JObject>().Select(c => Prop(c, "Text")) ?? Enumerable.Empty<string>()))
                .Select(c => c.Trim())
                .Where(c => c.Length > 0);
            var isTable = columns.Any(c => Regex.IsMatch(description, @"(^|\W)" + Regex.Escape(c) + @"($|\W)", RegexOptions.IgnoreCase));
            return new JObject { ["isTable"] = isTable }.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>{"row": i} for the first grid row holding a quoted value of the description, {"row": -1} if none.</summary>
        private static string IdentifyRow(List<string> texts)
        {
            var (description, json) = ReadQuery(texts);
            var values = QuotedValues(description);
            var rows = (JArray)JObject.Parse(json)["result"] ?? new JArray();
            var row = -1;
            for (var i = 0; i < rows.Count && row < 0; i++)
            {
                if (rows[i].Children<JProperty>().Any(cell => values.Any(v => string.Equals(cell.Value.ToString().Trim(), v.Trim(), StringComparison.OrdinalIgnoreCase))))
                {
                    row = i;
                }
            }
            return new JObject { ["row"] = row }.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// The task's sentences as steps. Lines of the form name=value (the variables) and a
        /// "Variables:" heading are not part of the task; a leading "Task:" is dropped.
        /// </summary>
        private static string SplitIntoSteps(List<string> texts)
        {
            var lines = string.Join("\n", texts).Split('\n')
                .Where(l => !Regex.IsMatch(l, @"^\s*[\w.\-]+\s*=") && !Regex.IsMatch(l, @"^\s*Variables\s*:", RegexOptions.IgnoreCase))
                .Select(l => Regex.Replace(l, @"^\s*Task\s*:", "", RegexOptions.IgnoreCase));
            var steps = lines.SelectMany(l => Regex.Split(l, @"(?<=[.!?;])\s+"))
                .Select(s => s.Trim().TrimEnd('.', ';').Trim())
                .Where(s => s.Length > 0)
                .ToList();
            if (steps.Count == 0)
            {
                return "**Insufficient data: the request holds no task to split into actions";
            }
            return new JArray(steps).ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>The value the instruction names in quotes; found is false when it names none.</summary>
        private static string ExtractValue(string instruction)
        {
            var value = QuotedValues(instruction).FirstOrDefault();
            return new JObject { ["value"] = value ?? "", ["found"] = value != null }.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>Valid when the statement names the text(s) to see in quotes; invalid when it names none.</summary>
        private static string Validate(string instruction)
        {
            var values = QuotedValues(instruction);
            var reply = values.Count > 0
                ? new JObject { ["valid"] = true, ["reason"] = "The screen shows " + string.Join(", ", values.Select(v => $"'{v}'")) }
                : new JObject { ["valid"] = false, ["reason"] = "The statement names no text in quotes to look for on the screen" };
            return reply.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
