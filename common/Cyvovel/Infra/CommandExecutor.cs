using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Cyvovel.Infra
{
    /// <summary>
    /// Runs "start &lt;arguments&gt;": the program named in the arguments is launched and not waited
    /// for. The arguments are in cmd syntax: an optional quoted window title, the quoted program
    /// path, then its arguments with cmd's ^ escapes.
    /// </summary>
    public class CommandExecutor
    {
        private const int CmdTimeoutMs = 30000;

        /// <summary>Returns cmd's exit code, or the id of the started process.</summary>
        public string ExecuteCommand(string command)
        {
            if (Path.DirectorySeparatorChar == '\\')
            {
                return RunWithCmd(command);
            }

            // Without cmd.exe, "start" is done here: the title is dropped, the program is
            // started with the rest of the line as its argument string.
            var (program, arguments) = SplitStartArguments(command);
            var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false });
            return process == null ? string.Empty : $"started process {process.Id}";
        }

        // cmd's output is not redirected: the program that start launches would inherit the pipe
        // ends and keep a read open until it exits. cmd itself ends once the program is launched.
        private static string RunWithCmd(string command)
        {
            var startInfo = new ProcessStartInfo("cmd.exe", "/c start " + command)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (var process = Process.Start(startInfo))
            {
                return process.WaitForExit(CmdTimeoutMs) ? $"cmd exit code {process.ExitCode}" : "cmd did not end in time";
            }
        }

        private static (string, string) SplitStartArguments(string command)
        {
            var text = (command ?? string.Empty).Trim();
            // start treats the first quoted token as the window title when the program follows.
            if (text.StartsWith("\"\""))
            {
                text = text.Substring(2).TrimStart();
            }

            string program;
            string rest;
            if (text.StartsWith("\""))
            {
                int closing = text.IndexOf('"', 1);
                if (closing < 0)
                {
                    throw new ArgumentException("Unterminated quoted program path: " + command);
                }
                program = text.Substring(1, closing - 1);
                rest = text.Substring(closing + 1);
            }
            else
            {
                int space = text.IndexOf(' ');
                program = space < 0 ? text : text.Substring(0, space);
                rest = space < 0 ? string.Empty : text.Substring(space);
            }
            return (program, RemoveCmdEscapes(rest.Trim()));
        }

        // cmd drops a ^ and keeps the character after it, outside double quotes.
        private static string RemoveCmdEscapes(string text)
        {
            var result = new StringBuilder(text.Length);
            bool inQuotes = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '"')
                {
                    inQuotes = !inQuotes;
                }
                else if (c == '^' && !inQuotes && i + 1 < text.Length)
                {
                    c = text[++i];
                }
                result.Append(c);
            }
            return result.ToString();
        }
    }
}
