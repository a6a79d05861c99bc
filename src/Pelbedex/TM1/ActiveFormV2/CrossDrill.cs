/*
 * A cross drill inserted into an active form: the cell it starts at and the sheet rows it takes,
 * which the form leaves out when it maps a row to its tuple. BuildCrossDrill inserts, below the
 * selected row, one row per member of the title moved onto the rows (the member and its
 * children), with the form's column tuples and the remaining titles as the slicer.
 */
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Pelbedex.TM1.API;

namespace Pelbedex.TM1.ActiveFormV2
{
    public class CrossDrill
    {
        public ExcelCell CellReference { get; set; }
        public int RowsCount { get; set; }
        public ActiveForm Parent { get; set; }
        /// <summary>The slicer of the drill: the selected row's members, then the form's other titles.</summary>
        public List<Pelbedex.TM1.Member> Titles { get; set; }
        public List<Pelbedex.TM1.Member> TitlesFromRows { get; set; }
        /// <summary>The title moved onto the rows.</summary>
        public Pelbedex.TM1.Member Rows { get; set; }
        /// <summary>Indent of the selected row's member; the drilled members are indented one more.</summary>
        public int Padding { get; set; }

        public void BuildCrossDrill(Worksheet sheet)
        {
            Range selection = (Range)((Application)ExcelDnaUtil.Application).Selection;
            Range data = Parent.TM1RptDataRange;
            string columns = string.Join(",", Parent.Cellset.Axes[0].Tuples.Select(t => "(" + string.Join(",", t.Members.Select(m => m.UniqueName)) + ")"));
            string mdx = "SELECT {" + columns + "} ON 0, {DrilldownLevel({" + Expression(Rows) + "})} ON 1 FROM [" + MemberHelper.EscapeMDXName(Parent.TM1RptView.Cube) + "]"
                + (Titles.Count == 0 ? "" : " WHERE (" + string.Join(",", Titles.Select(Expression)) + ")");
            Cellset drill = Instances.Current[Parent.TM1RptView.Instance].ExecuteMDXActiveForm(mdx);

            int first = selection.Row + 1;
            int width = drill.Axes[0].Tuples.Length;
            Tuple[] rows = drill.Axes[1].Tuples;
            ((Range)sheet.Rows[first + ":" + (first + rows.Length - 1)]).Insert();
            for (int r = 0; r < rows.Length; r++)
            {
                ((Range)sheet.Cells[first + r, data.Column - 1]).Value2 = new string(' ', 2 * (Padding + 1)) + rows[r].Members[0].Name;
                for (int c = 0; c < width; c++)
                    ((Range)sheet.Cells[first + r, data.Column + c]).Value2 = drill.Cells[r * width + c].Value;
            }
            CellReference = new ExcelCell { WorksheetName = sheet.Name, Row = first, Column = data.Column - 1, Address = ((Range)sheet.Cells[first, data.Column - 1]).Address };
            RowsCount = rows.Length;
        }

        private static string Expression(Pelbedex.TM1.Member m)
        {
            return "[" + MemberHelper.EscapeMDXName(m.Dimension) + "].[" + MemberHelper.EscapeMDXName(m.Hierarchy) + "].[" + MemberHelper.EscapeMDXName(m.Element) + "]";
        }
    }
}
