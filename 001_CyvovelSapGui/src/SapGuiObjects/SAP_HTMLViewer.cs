using Cyvovel.Infra.Log;
using Cyvovel.SapGui.DataModels;
using SAPFEWSELib;
using System;
using System.Linq;

namespace Cyvovel.SapGui.SapGuiObjects
{
    /// <summary>
    /// Wraps an HTML viewer shell. Its text is the component value (what a capture returns), and a
    /// recorded sapEvent is decoded into the value entered and the HTML field it went to.
    /// </summary>
    public class SAP_HTMLViewer : SapShell
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Position of the post data in a recorded sapEvent command array (frame, post data, url).
        /// </summary>
        private const int PostDataIndex = 3;

        public SAP_HTMLViewer(GuiHTMLViewer htmlViewer) : base(htmlViewer as GuiShell, null)
        {
            // The tooltip names the viewer better than its sub type when SAP provides one.
            if (!string.IsNullOrEmpty(DefaultTooltip))
            {
                ControlVisualDesc = DefaultTooltip;
            }
            else if (!string.IsNullOrEmpty(Tooltip))
            {
                ControlVisualDesc = Tooltip;
            }
        }

        /// <summary>
        /// Reads the post data of a recorded sapEvent ("name=value&amp;..." form encoding). The first
        /// field with a value, other than SAP's own "~" control fields, gives the entered value and
        /// the field id. Without such a field both are empty, and the step stays a click.
        /// </summary>
        public (string value, string fieldId) GetComponentInfo(GuiSessionChangeEntity change, GuiHTMLViewer htmlViewer)
        {
            try
            {
                if (change.CommandList.Count <= PostDataIndex || string.IsNullOrEmpty(change.CommandList[PostDataIndex]))
                {
                    return ("", "");
                }
                var fields = change.CommandList[PostDataIndex]
                    .Split('&')
                    .Select(pair => pair.Split(new[] { '=' }, 2))
                    .Where(pair => pair.Length == 2)
                    .Select(pair => (name: Uri.UnescapeDataString(pair[0].Replace('+', ' ')), value: Uri.UnescapeDataString(pair[1].Replace('+', ' '))))
                    .Where(field => !field.name.StartsWith("~") && !string.IsNullOrEmpty(field.value))
                    .ToList();
                if (fields.Count == 0)
                {
                    return ("", "");
                }
                logger.Info(LogCyvovelContext.SapGui, $"HTML viewer {Id}: value entered in field '{fields[0].name}'");
                return (fields[0].value, fields[0].name);
            }
            catch (Exception e)
            {
                logger.Error(e, LogCyvovelContext.SapGui, "HTML viewer event not decoded");
                return ("", "");
            }
        }
    }
}
