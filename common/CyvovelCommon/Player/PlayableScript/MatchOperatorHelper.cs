using System;

namespace CyvovelCommon.Player.PlayableScript
{
    public static class MatchOperatorHelper
    {
        /// <summary>
        /// Compares the recorded (expected) value with the value on the screen using the operator.
        /// Both are trimmed, a missing value counts as empty, and case is ignored.
        /// </summary>
        public static bool MatchValues(string expected, string actual, MatchOperator matchOperator)
        {
            var expectedText = expected?.Trim() ?? string.Empty;
            var actualText = actual?.Trim() ?? string.Empty;
            switch (matchOperator)
            {
                case MatchOperator.Contains:
                    return actualText.IndexOf(expectedText, StringComparison.OrdinalIgnoreCase) >= 0;
                case MatchOperator.StartsWith:
                    return actualText.StartsWith(expectedText, StringComparison.OrdinalIgnoreCase);
                case MatchOperator.EndsWith:
                    return actualText.EndsWith(expectedText, StringComparison.OrdinalIgnoreCase);
                default:
                    return string.Equals(expectedText, actualText, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>'abc' gives abc; any other text is returned as it is.</summary>
        public static string StripSurroundingSingleQuotes(string text)
        {
            if (text != null && text.Length >= 2 && text[0] == '\'' && text[text.Length - 1] == '\'')
            {
                return text.Substring(1, text.Length - 2);
            }
            return text;
        }
    }
}
