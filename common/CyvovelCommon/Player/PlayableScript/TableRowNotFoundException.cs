using System;
using System.Collections.Generic;

namespace CyvovelCommon.Player.PlayableScript
{
    /// <summary>No table row matched the recorded values; carries the mismatching columns per searched row.</summary>
    public class TableRowNotFoundException : Exception
    {
        public TableRowNotFoundException(string message, Dictionary<string, Dictionary<string, ColumnMismatchInfo>> mismatchColumnsByRow)
            : base(message)
        {
            MismatchColumnsByRow = mismatchColumnsByRow;
        }

        public Dictionary<string, Dictionary<string, ColumnMismatchInfo>> MismatchColumnsByRow { get; set; }
    }
}
