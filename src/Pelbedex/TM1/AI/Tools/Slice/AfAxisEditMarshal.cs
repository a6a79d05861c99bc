/*
 * Carries an axis edit of the active form across Excel's macro thread: Read takes the form's RPT
 * axis formulas (dimension, formula text, cell) while the form is current, and Apply writes the
 * edited formula on the active sheet in a queued macro, then redraws the sheet.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Pelbedex.TM1.ActiveFormV2;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    public static class AfAxisEditMarshal
    {
        public class AxisReq
        {
            public string Dim;
            public string Formula;
            public int Row;
            public int Col;
        }

        public class Request
        {
            public bool Ok;
            public string Error;
            public string Server;
            /// <summary>True when no RPT formula drives the columns: they are member tuples, edited one by one.</summary>
            public bool DynamicTuples;
            public List<AxisReq> Rows = new List<AxisReq>();
            public List<AxisReq> Cols = new List<AxisReq>();
        }

        public static Request Read(ActiveForm af)
        {
            Request req = new Request();
            if (af == null || af.TM1RptView == null) { req.Error = "no active form at the selection"; return req; }
            Worksheet ws = (Worksheet)((Application)ExcelDnaUtil.Application).ActiveSheet;
            req.Server = af.TM1RptView.Instance;
            foreach (TM1RptRow r in af.TM1RptRowsOrdered)
                if (r.Cell != null) req.Rows.Add(Axis(ws, r.Cell, r.Dimension));
            foreach (TM1RptColumn c in af.TM1RptColumnsOrdered)
                if (c.Cell != null) req.Cols.Add(Axis(ws, c.Cell, c.Dimension));
            req.DynamicTuples = req.Cols.Count == 0;
            req.Ok = true;
            return req;
        }

        private static AxisReq Axis(Worksheet ws, ExcelCell cell, string dim)
        {
            return new AxisReq { Dim = dim, Row = cell.Row, Col = cell.Column, Formula = Convert.ToString(((Range)ws.Cells[cell.Row, cell.Column]).Formula) };
        }

        public static Task<ToolResult> Apply(Action<Worksheet> edit, string message)
        {
            return AfColumnHelper.OnMacro(() =>
            {
                edit((Worksheet)((Application)ExcelDnaUtil.Application).ActiveSheet);
                Commands.RebuildSheet();
                return ToolResult.Ok(message);
            });
        }
    }
}
