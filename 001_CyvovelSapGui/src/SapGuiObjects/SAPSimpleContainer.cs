using Newtonsoft.Json;
using Cyvovel.Infra.Log;
using Cyvovel.SapGui.SapGuiPlayer;
using SAPFEWSELib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Cyvovel.SapGui.DataModels;
using Cyvovel.SapGui.EnumsAndConst;
using Cyvovel.Infra.IoC;

namespace Cyvovel.SapGui.SapGuiObjects
{
    /// <summary>
    /// Represents a single column header + its ordered cells inside a SAP "fictitious table"
    /// (GuiSimpleContainer).
    /// </summary>
    public class SimpleContainerColumnInfo
    {
        /// <summary>
        /// The cells (direct children of the simple container) that belong to this column.
        /// </summary>
        public List<SimpleContainerCellInfo> Cells { get; set; } = new List<SimpleContainerCellInfo>();
        /// <summary>
        /// The position of the column within 'Columns' (0 - based)
        /// </summary>
        public int ColumnIndex { get; set; } = 0;
        /// <summary>
        /// The column index derived from the cells' component Ids.
        /// </summary>
        public int ColumnIDIndex { get; set; } = 0;
        /// <summary>
        /// The header title for this column, taken from the matching label.
        /// </summary>
        public string ColumnTitle { get; set; } = "";
    }
    /// <summary>
    /// One cell of a rebuilt table, keeping the row index parsed from its Id.
    /// </summary>
    public class SimpleContainerCellInfo
    {
        public int RowIndex { get; set; }
        public SAPVComponent Component { get; set; }
    }
    /// <summary>
    /// Wraps a GuiSimpleContainer and, on request, rebuilds its loose children into ordered columns
    /// with header titles.
    /// </summary>
    public class SAPSimpleContainer : SAPVComponent
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly SapGuiGlobalFunctions _sapGuiGlobalFunctions;
        public int LoopRowCount { get; private set; }
        public int LoopCurrentRow { get; private set; }
        public int LoopCurrentColCount { get; set; }
        public int LoopCurrentCol { get; private set; }
        public int LoopColCount { get; private set; }
        public bool IsStepLoopInTableStructure { get; private set; }
        public bool IsStepLoop { get; private set; }
        public bool IsListElement { get; private set; }
        public List<SAPVComponent> Children { get; set; }
        /// <summary>
        /// Passed on when deriving a child's row and column from its Id.
        /// </summary>
        public bool UseLastBracketPair { get; private set; }
        public List<SimpleContainerColumnInfo> Columns = new List<SimpleContainerColumnInfo>();

        /// <summary>
        /// True when every column got a real header name. False when at least one column had no
        /// header and was given the synthetic "headerN" placeholder.
        /// </summary>
        public bool HasMeaningfulColumnHeaders { get; private set; } = true;
        public SAPSimpleContainer(GuiSimpleContainer guiSimpleContainer, bool initHeadersForFictitiousTable = false, string componentType = null, bool supportOldVersionsInPlay = false, bool useLastBracketPair = true) : base(guiSimpleContainer, true, componentType)
        {
            _sapGuiGlobalFunctions = IocContainer.Resolve<SapGuiGlobalFunctions>();
            UseLastBracketPair = useLastBracketPair;

            LoopRowCount = guiSimpleContainer.LoopRowCount;
            LoopCurrentRow = guiSimpleContainer.LoopCurrentRow;
            LoopCurrentColCount = guiSimpleContainer.LoopCurrentColCount;
            LoopCurrentCol = guiSimpleContainer.LoopCurrentCol;
            LoopColCount = guiSimpleContainer.LoopColCount;
            IsStepLoopInTableStructure = guiSimpleContainer.IsStepLoopInTableStructure;
            IsStepLoop = guiSimpleContainer.IsStepLoop;
            IsListElement = guiSimpleContainer.IsListElement;
            Children = new List<SAPVComponent>();
            // Each direct child is wrapped without deep initialisation; these wrappers feed the
            // column grouping below.
            var children = guiSimpleContainer.Children;
            for (int i = 0; i < children.Count; i++)
            {
                var v = children.ElementAt(i);
                Children.Add(new SAPVComponent((GuiVComponent)v, false, null));
            }
            // Header lookup reads the parent's object tree, so it runs only when asked for.
            if (initHeadersForFictitiousTable)
            {
                LogContainerClassification(guiSimpleContainer, supportOldVersionsInPlay);
                if (supportOldVersionsInPlay)
                    InitTabularStructureForPlayOldVersions(guiSimpleContainer.Parent.Id);
                else
                    InitTabularStructure(guiSimpleContainer.Parent.Id);
            }
        }

        /// <summary>
        /// Logs a concise classification summary of this container: its loop properties,
        /// the types of its direct children, the first child's Id and the positions of the first children.
        /// </summary>
        private void LogContainerClassification(GuiSimpleContainer guiSimpleContainer, bool supportOldVersionsInPlay)
        {
            try
            {
                string childTypes = string.Join(",", Children.GroupBy(c => c.Type).Select(g => $"{g.Key}:{g.Count()}"));
                string firstChildId = Children.FirstOrDefault()?.Id ?? string.Empty;
                string childPositions = string.Join(" ", Children.Take(12).Select(c => $"{(c.Id ?? string.Empty).Split('/').LastOrDefault() ?? string.Empty}@L{c.ScreenLeft},T{c.ScreenTop}"));
                logger.Info(LogCyvovelContext.SapGui, $"SimpleContainerInfo id={guiSimpleContainer.Id} IsStepLoop={IsStepLoop} IsStepLoopInTableStructure={IsStepLoopInTableStructure} " +
                            $"IsListElement={IsListElement} LoopRowCount={LoopRowCount} LoopColCount={LoopColCount} " +
                            $"children={Children.Count} childTypes=[{childTypes}] firstChildId={firstChildId} " +
                            $"oldVersionsInPlay={supportOldVersionsInPlay} positions=[{childPositions}]");
            }
            catch (Exception ex)
            {
                logger.Error(LogCyvovelContext.SapGui, "SimpleContainerInfo logging failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Groups children by the column index parsed from their Ids and takes each column's header
        /// from the nearest label above its first cell.
        /// </summary>
        private void InitTabularStructure(string id)
        {
            try
            {
                DataModels.Root objects = this._sapGuiGlobalFunctions.GetObjectTreeSafely(SapGuiProperties.ForInitTableProperties, id, "", "");
                var referenceChild = objects.children.FirstOrDefault();
                List<Child> headers = this._sapGuiGlobalFunctions.GetAllChildrenWithType(referenceChild, "GuiLabel");
                bool foundAllHeaders = true;

                Columns = (Children.Select(c =>
                {
                    // The return value is ignored; when parsing fails the outputs carry their
                    // default values, so such children end up in one shared group.
                    _sapGuiGlobalFunctions.TryGetRowColumnForSimpleContainer(c.Id, out var rowIndex, out var columnIndex, UseLastBracketPair);
                    return new
                    {
                        Component = c,
                        RowIndex = rowIndex,
                        ColumnIndex = columnIndex
                    };
                }).GroupBy(c => c.ColumnIndex).OrderBy(y => y.Key)).Select((g, index) =>
                {
                    SAPVComponent component = g.First().Component;
                    Child header = null;
                    // A header must start within 2 pixels horizontally of the cell; of the labels
                    // above, the lowest one wins.
                    int toleranceX = 2;
                    header = headers.Where(x => x.properties.ScreenTop < component.ScreenTop && (!(Math.Abs(x.properties.ScreenLeft - component.ScreenLeft) > toleranceX))).OrderByDescending(x => x.properties.ScreenTop).FirstOrDefault();
                    string columnTitle;
                    if (header == null)
                    {
                        foundAllHeaders = false;
                        // Placeholder titles use the dense position, e.g. the third column becomes
                        // "header2", and mark the headers as not meaningful.
                        columnTitle = $"header{index}";
                    }
                    else
                    {
                        columnTitle = header.properties.Text;
                    }

                    return (new SimpleContainerColumnInfo()
                    {
                        ColumnIDIndex = g.Key,
                        ColumnIndex = index,
                        ColumnTitle = columnTitle,
                        Cells = g.Select(c => (new SimpleContainerCellInfo
                        {
                            RowIndex = c.RowIndex,
                            Component = c.Component
                        })).ToList()
                    });
                }).ToList();
                // Stays true when there are no children at all, since no column then lacked a
                // header.
                HasMeaningfulColumnHeaders = foundAllHeaders;
            }
            catch (Exception ex)
            {
                logger.Error(LogCyvovelContext.SapGui, ex.Message);
            }
        }

        /// <summary>
        /// Looser header matching kept for playing back recordings made with earlier title rules;
        /// changing it can rename columns those recordings refer to.
        /// </summary>
        private void InitTabularStructureForPlayOldVersions(string id)
        {
            try
            {
                string[] FIELD_SELECTORS = { "Id", "Text", "Type", "Name", "Value", "ScreenLeft", "ScreenTop", "Width" };
                DataModels.Root objects = this._sapGuiGlobalFunctions.GetObjectTreeSafely(FIELD_SELECTORS, id, "", "");
                List<Child> headers = this._sapGuiGlobalFunctions.GetAllChildrenWithType(objects.children.FirstOrDefault(), "GuiLabel");
                Columns = (Children.Select(c =>
                {
                    this._sapGuiGlobalFunctions.TryGetRowColumnForSimpleContainer(c.Id, out var rowIndex, out var columnIndex, UseLastBracketPair);
                    return new
                    {
                        Component = c,
                        RowIndex = rowIndex,
                        ColumnIndex = columnIndex
                    };
                }).GroupBy(c => c.ColumnIndex).OrderBy(y => y.Key)).Select((g, index) =>
                {
                    SAPVComponent component = g.First().Component;
                    Child header = null;
                    // Wider window than the current layout: 20 pixels horizontally above the cell,
                    // then a label to the left within 10 pixels vertically.
                    int toleranceX = 20;
                    int toleranceY = 10;
                    header = headers.Where(x => x.properties.ScreenTop < component.ScreenTop && (!(Math.Abs(x.properties.ScreenLeft - component.ScreenLeft) > toleranceX))).OrderByDescending(x => x.properties.ScreenTop).FirstOrDefault();
                    if (header == null)
                    {
                        header = headers.Where(x => x.properties.ScreenLeft < component.ScreenLeft && (!(Math.Abs(x.properties.ScreenTop - component.ScreenTop) > toleranceY))).OrderByDescending(x => x.properties.ScreenLeft).FirstOrDefault();
                    }

                    if (header == null)
                    {
                        int tolerance = 5;
                        // Last resort ignores vertical position and takes the first label within 5
                        // pixels horizontally, even one below the cell.
                        header = headers.Where(x => Math.Abs(x.properties.ScreenLeft - component.ScreenLeft) <= tolerance).FirstOrDefault();
                    }

                    // Without any matching label the title falls back to the cell's tooltip, which
                    // may be empty; HasMeaningfulColumnHeaders is never changed on this path.
                    string columnTitle = header?.properties.Text ?? component.AccTooltip;
                    return (new SimpleContainerColumnInfo()
                    {
                        ColumnIDIndex = g.Key,
                        ColumnIndex = index,
                        ColumnTitle = columnTitle,
                        Cells = g.Select(c => (new SimpleContainerCellInfo
                        {
                            RowIndex = c.RowIndex,
                            Component = c.Component
                        })).ToList()
                    });
                }).ToList();
            }
            catch (Exception ex)
            {
                logger.Error(LogCyvovelContext.SapGui, ex.Message);
            }
        }
    }
}
