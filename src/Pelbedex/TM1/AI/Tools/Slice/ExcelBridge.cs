/*
 * The Excel side of the pivot and set-title tools: what the active form shows at the selection
 * (its axis formulas, its title cells), read on Excel's macro thread, and the write of an edit to
 * the active sheet (AfAxisEditMarshal.Apply).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Pelbedex.TM1.ActiveFormV2;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    public static class ExcelBridge
    {
        public class AxisCell
        {
            public string dimension;
            public string formula;
            public int row;
            public int column;
        }

        public class SelectionInfo
        {
            public bool success;
            public string message;
            public bool selectionHasError;
            public List<AxisCell> selectionRows = new List<AxisCell>();
            public List<AxisCell> selectionColumns = new List<AxisCell>();
        }

        /// <summary>The row and column axis formulas of the form at the selection; an error value in the selected cell is flagged.</summary>
        public static SelectionInfo GetSelectionInfo(ActiveForm af)
        {
            AfAxisEditMarshal.Request axes = AfAxisEditMarshal.Read(af);
            if (!axes.Ok) return new SelectionInfo { message = axes.Error };
            Range cell = ((Application)ExcelDnaUtil.Application).ActiveCell;
            return new SelectionInfo
            {
                success = true,
                selectionHasError = cell.Value2 is int,
                selectionRows = axes.Rows.Select(Cell).ToList(),
                selectionColumns = axes.Cols.Select(Cell).ToList(),
            };
        }

        private static AxisCell Cell(AfAxisEditMarshal.AxisReq a)
        {
            return new AxisCell { dimension = a.Dim, formula = a.Formula, row = a.Row, column = a.Col };
        }

        /// <summary>The form's title cells by their dimension (the TM1RPTTITLE entries of the view formula).</summary>
        public static Addin.SelectionInfo CaptureSelection(ActiveForm af)
        {
            if (af == null || af.TM1RptView == null || af.TM1RptView.Cell == null) return new Addin.SelectionInfo { Why = "no active form at the selection" };
            Worksheet ws = (Worksheet)((Application)ExcelDnaUtil.Application).ActiveSheet;
            string view = Convert.ToString(((Range)ws.Cells[af.TM1RptView.Cell.Row, af.TM1RptView.Cell.Column]).Formula);
            Addin.SelectionInfo info = new Addin.SelectionInfo { Ok = true, Instance = af.TM1RptView.Instance };
            foreach (KeyValuePair<string, string> title in AfFormula.ExtractTitleCellRefs(view))
                info.CubeToAxis[title.Value.Trim('"')] = title.Key;
            return info;
        }

        public static Task<ToolResult> WriteToActiveSheet(Action<Worksheet> edit, string message) => AfAxisEditMarshal.Apply(edit, message);

        public static Task<ToolResult> Mutate(Action<Worksheet> edit, string message) => AfAxisEditMarshal.Apply(edit, message);
    }
}
