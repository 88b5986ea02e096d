using NLog;
using SAPFEWSELib;

namespace Cyvovel.SapGui.SapGuiObjects
{
    internal class SAPTableRow
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The row argument is not read and nothing is initialised.
        /// </summary>
        public SAPTableRow(GuiTableRow row)
        {
            
        }

        
    }
}
