namespace CyvovelCommon.Player.PlayableScript
{
    /// <summary>One recorded cell of the target row of a table instruction.</summary>
    public class CellData
    {
        /// <summary>Column id (or index as text) of the cell.</summary>
        public string Id { get; set; }
        public string Header { get; set; }
        public string DisplayHeader { get; set; }
        public int? DuplicateHeaderNumber { get; set; }
        public string Value { get; set; }
        public MatchOperator MatchOperator { get; set; }
        /// <summary>Take part in finding the row by values.</summary>
        public bool IsEnabled { get; set; }
        /// <summary>The cell of the key column.</summary>
        public bool IsIdCell { get; set; }
        /// <summary>The cell the instruction acts on.</summary>
        public bool IsSelected { get; set; }
        public bool IsStatusCell { get; set; }
        public string ElementInsideCellXpath { get; set; }
        public bool IsConfirmedExpression { get; set; }
        public bool IsColumnNameSelectionExpression { get; set; }
        public bool IsColumnNameConfirmedExpression { get; set; }
        public CellComponentType ComponentType { get; set; }
    }
}
