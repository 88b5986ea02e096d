using System.Text;

namespace CyvovelCommon.Utils
{
    public static class SpaceRemover
    {
        /// <summary>
        /// Makes a JSON text compact for an AI prompt: whitespace between tokens (after colons and
        /// commas, indentation, line breaks) is removed; text inside string values is kept as it is.
        /// </summary>
        public static string CleanJson(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return json;
            }

            var result = new StringBuilder(json.Length);
            bool inString = false;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (inString)
                {
                    result.Append(c);
                    if (c == '\\' && i + 1 < json.Length)
                    {
                        result.Append(json[++i]);
                    }
                    else if (c == '"')
                    {
                        inString = false;
                    }
                }
                else if (c == '"')
                {
                    inString = true;
                    result.Append(c);
                }
                else if (!char.IsWhiteSpace(c))
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }
    }
}
