/*
 * The audit of a workbook's formulas for the assistant's audit tools: OpenAuditHost opens a new
 * workbook that receives the findings; ImportSeedTables reads the formulas of one sheet or of every
 * sheet of the source workbook, runs the best-practice analysis over them and writes one row per
 * finding into the host's BEST_PRACTICE_AUDIT sheet, placed before its first sheet, with a link
 * back to the source cell.
 */
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using Pelbedex.TM1.BestPractices;

namespace Addin
{
    public static class SheetsDetector
    {
        public const string AuditSheetName = "BEST_PRACTICE_AUDIT";

        public static Workbook OpenAuditHost(Application app)
        {
            return app.Workbooks.Add();
        }

        public static void ImportSeedTables(Workbook auditHost, Workbook source, Worksheet sheet = null)
        {
            var cells = new List<FormulaCell>();
            foreach (Worksheet ws in source.Worksheets)
            {
                if (sheet == null || ws.Name == sheet.Name) cells.AddRange(ReadFormulas(ws));
            }
            List<Anomaly> anomalies = BestPracticeAnalyzer.AnalyzeAnomalies(cells);

            Worksheet audit = auditHost.Worksheets.Add(auditHost.Worksheets[1]);
            audit.Name = AuditSheetName;
            audit.Range["A1"].Value = "Rule";
            audit.Range["B1"].Value = "Severity";
            audit.Range["C1"].Value = "Cell";
            audit.Range["D1"].Value = "Formula";
            int row = 2;
            foreach (Anomaly anomaly in anomalies)
            {
                foreach (FormulaCell cell in anomaly.Cells)
                {
                    string target = "[" + source.Name + "]'" + cell.Sheet + "'!" + cell.Address;
                    audit.Range["A" + row].Value = anomaly.Rule;
                    audit.Range["B" + row].Value = anomaly.Severity.ToString();
                    audit.Range["C" + row].Formula = "=HYPERLINK(\"" + target + "\",\"" + cell.Sheet + "!" + cell.Address + "\")";
                    audit.Range["D" + row].Value = "'" + cell.Formula;
                    row++;
                }
            }
        }

        private static List<FormulaCell> ReadFormulas(Worksheet ws)
        {
            var cells = new List<FormulaCell>();
            Range used = ws.UsedRange;
            foreach (Range cell in used.Cells)
            {
                if (cell.Formula is string formula && formula.StartsWith("="))
                    cells.Add(new FormulaCell(ws.Name, cell.Address[false, false], formula));
            }
            return cells;
        }
    }
}
