/*
 * The state half of one active form: its ID, its view definition, its rows, columns and DBRW
 * cells on the sheet, the data range, the last cellset and its cross drills, and the registry of
 * the forms of every sheet (keyed by ActiveFormMdxBuilder.SheetFullPath, then by form ID).
 */
using App.ButtonMigration;
using Microsoft.Office.Interop.Excel;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Pelbedex.TM1.DB;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace Pelbedex.TM1.ActiveFormV2
{
    public partial class ActiveForm
    {
        public static ConcurrentDictionary<string, ConcurrentDictionary<string, ActiveForm>> ActiveForms = new ConcurrentDictionary<string, ConcurrentDictionary<string, ActiveForm>>();

        public string ID { get; set; }
        public TM1RptView TM1RptView { get; set; }
        public API.Cellset Cellset { get; set; }
        public bool NoResults { get; set; }
        public Range TM1RptDataRange { get; set; }
        public bool SkipCrossDrillCheck { get; set; }
        public List<CrossDrill> CrossDrills { get; set; } = new List<CrossDrill>();
        public List<TM1RptColumn> TM1RptColumns { get; set; } = new List<TM1RptColumn>();
        public List<TM1RptRow> TM1RptRows { get; set; } = new List<TM1RptRow>();
        public List<DBFormula> DBRWs { get; set; } = new List<DBFormula>();

        // Column headers stand one above the other, row headers side by side, DBRW cells column by column.
        public List<TM1RptColumn> TM1RptColumnsOrdered => TM1RptColumns.OrderBy(c => c.Cell.Row).ToList();
        public List<TM1RptRow> TM1RptRowsOrdered => TM1RptRows.OrderBy(r => r.Cell.Column).ToList();
        public List<DBFormula> DBRWsOrdered => DBRWs.OrderBy(f => f.Cell.Column).ThenBy(f => f.Cell.Row).ToList();

        public List<bool> GetTitleIncludeDimension() => TM1RptColumnsOrdered.Select(c => c.Cell != null).ToList();
        public List<string> GetTitleIncludeAttributes() => TM1RptColumnsOrdered.Select(c => c.Alias).ToList();
        public List<bool> GetIncludeDimension() => TM1RptRowsOrdered.Select(r => r.Cell != null).ToList();
        public List<bool> GetIndentIncludeDimension() => TM1RptRowsOrdered.Select(r => r.Indent > 0).ToList();
        public List<string> GetInlcudeAttributes() => TM1RptRowsOrdered.Select(r => r.Alias).ToList();

        // Pasting formats goes to the active sheet.
        private void SaveSheet(Worksheet sheet)
        {
            sheet.Activate();
        }

        private void RefreshComponents(Worksheet sheet, Range range)
        {
            range.Calculate();
        }

        // The drill of the form element at the cell, as a double-click starts it.
        public static bool DrillActiveForm(Worksheet worksheet, int row, int column)
        {
            return ActiveFormRenderer.TryDrillAtCell(worksheet, row, column);
        }
    }
}
