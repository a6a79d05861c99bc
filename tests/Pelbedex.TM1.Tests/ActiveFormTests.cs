using System.Collections.Generic;
using System.IO;
using System.Linq;
using Addin;
using ExcelHost;
using Microsoft.Office.Interop.Excel;
using Pelbedex.TM1.ActiveFormV2;
using Pelbedex.TM1.DB;
using Xunit;

namespace Pelbedex.TM1.Tests
{
    [Collection("TM1 server")]
    public class ActiveFormTests
    {
        private static Worksheet Sheet()
        {
            var host = new Host(typeof(AddIn).Assembly.Location, new StringWriter());
            host.Run("new");
            return (Worksheet)host.Excel.ActiveSheet;
        }

        private static ExcelCell At(int row, int column) => new ExcelCell { Row = row, Column = column };

        // A form laid out as the report expects: the view cell at B3, the column header five rows
        // below it at C8, the row header and the data from row 9. (Titles are Pelbedex.TM1.Member, whose pattern is a hidden
        // text: the type does not initialise here.)
        private static ActiveForm Form(Worksheet sheet)
        {
            var form = new ActiveForm
            {
                ID = "F1",
                TM1RptView = new TM1RptView(At(3, 2), "Sample", "Sales", ZeroSuppressionOptions.ZeroSuppressionOnRow, new object[0]),
                TM1RptDataRange = sheet.Range["C9:D12"]
            };
            form.TM1RptRows.Add(new TM1RptRow(At(9, 2), "Sales", "Region", "Region", null, null, null, false, " {[Region].[Region].[France]} ", 0, true));
            form.TM1RptColumns.Add(new TM1RptColumn { Cell = At(8, 3), Dimension = "Month", MDX = "{[Month].[Month].[Jan]}" });
            return form;
        }

        private static API.Tuple Tuple(params string[] uniqueNames) =>
            new API.Tuple { Members = uniqueNames.Select(u => new API.Member { UniqueName = u, Name = u.Split('.').Last().Trim('[', ']') }).ToArray() };

        [Fact]
        public void AReportRequestCarriesTheFormsCubeTitlesRowsColumnsAndDataRow()
        {
            Worksheet sheet = Sheet();
            SliceState state = ActiveFormMdxBuilder.BuildReportRequest(sheet, Form(sheet), out string error);

            Assert.Null(error);
            Assert.Equal("F1", state.RowAxis);
            Assert.Equal("Sales", state.Query.Cube);
            Assert.True(state.Query.NonEmptyRows);
            Assert.False(state.Query.NonEmptyColumns);
            Assert.Equal("{[Region].[Region].[France]}", state.Query.Rows.Single().Set);
            Assert.Equal("Month", state.Query.Columns.Single().Hierarchy);
            Assert.True(state.IsDirty);
            Assert.Equal(9, state.ColumnOffset);
            Assert.Equal(3, state.ColumnLimit);
        }

        [Fact]
        public void AFormWithoutRowsOrWithoutADataRangeGivesNoRequest()
        {
            Worksheet sheet = Sheet();
            ActiveForm noRows = Form(sheet);
            noRows.TM1RptRows.Clear();
            Assert.Null(ActiveFormMdxBuilder.BuildReportRequest(sheet, noRows, out string error));
            Assert.Contains("F1", error);

            ActiveForm noRange = Form(sheet);
            noRange.TM1RptDataRange = null;
            Assert.Null(ActiveFormMdxBuilder.BuildReportRequest(sheet, noRange, out error));
        }

        [Fact]
        public void WithoutDeclaredColumnsTheColumnsComeFromTheCellsetAndACrossJoinIsRecognised()
        {
            Worksheet sheet = Sheet();
            ActiveForm form = Form(sheet);
            form.TM1RptColumns.Clear();
            form.Cellset = new API.Cellset
            {
                Axes = new[]
                {
                    new API.Axis { Tuples = new[] { Tuple("[Month].[Month].[Jan]", "[Version].[Version].[Actual]"), Tuple("[Month].[Month].[Jan]", "[Version].[Version].[Budget]"),
                                                     Tuple("[Month].[Month].[Feb]", "[Version].[Version].[Actual]"), Tuple("[Month].[Month].[Feb]", "[Version].[Version].[Budget]") } },
                    new API.Axis { Tuples = new[] { Tuple("[Region].[Region].[France]") } }
                }
            };
            SliceState state = ActiveFormMdxBuilder.BuildReportRequest(sheet, form, out string error);
            Assert.Null(error);
            Assert.True(state.IsActive);
            Assert.Equal(new[] { "Month", "Version" }, state.Query.Columns.Select(c => c.Dimension));
            Assert.Equal(new[] { "Feb", "Budget" }, state.GetPathRows()[3]);

            // Missing a tuple, the columns are no cross join.
            form.Cellset.Axes[0].Tuples = form.Cellset.Axes[0].Tuples.Take(3).ToArray();
            Assert.False(ActiveFormMdxBuilder.BuildReportRequest(sheet, form, out error).IsActive);

            form.NoResults = true;
            Assert.Null(ActiveFormMdxBuilder.BuildReportRequest(sheet, form, out error));
        }

        [Fact]
        public void TheLayoutCheckWantsHeadersInPlaceAndNoOtherFormOverlapping()
        {
            Worksheet sheet = Sheet();
            ActiveForm form = Form(sheet);
            SliceState state = ActiveFormMdxBuilder.BuildReportRequest(sheet, form, out string error);
            Assert.Null(ActiveFormMdxBuilder.CheckReportLayout(sheet, form, state));

            form.TM1RptColumns[0].Cell = At(7, 3);
            Assert.Contains("F1", ActiveFormMdxBuilder.CheckReportLayout(sheet, form, state));
            form.TM1RptColumns[0].Cell = At(8, 3);

            string key = ActiveFormMdxBuilder.SheetFullPath(sheet);
            var other = new ActiveForm { ID = "F2", TM1RptView = new TM1RptView(At(5, 8), "Sample", "Sales", ZeroSuppressionOptions.NoZeroSuppression, new object[0]) };
            ActiveForm.ActiveForms[key] = new System.Collections.Concurrent.ConcurrentDictionary<string, ActiveForm>();
            ActiveForm.ActiveForms[key]["F1"] = form;
            ActiveForm.ActiveForms[key]["F2"] = other;
            try
            {
                Assert.Contains("F2", ActiveFormMdxBuilder.CheckReportLayout(sheet, form, state));
                other.TM1RptView.Cell = At(20, 2);
                Assert.Null(ActiveFormMdxBuilder.CheckReportLayout(sheet, form, state));
            }
            finally
            {
                ActiveForm.ActiveForms.TryRemove(key, out _);
            }
        }

        [Fact]
        public void DbrwCellsOfOneColumnShareTheirTuple()
        {
            Worksheet sheet = Sheet();
            ActiveForm form = Form(sheet);
            form.TM1RptColumns.Clear();
            form.DBRWs.AddRange(new[] { At(11, 5), At(10, 4), At(10, 5), At(11, 4) }.Select(c => new DBFormula { Cell = c }));
            var tuples = new[] { Tuple("[M].[M].[a]"), Tuple("[M].[M].[b]"), Tuple("[M].[M].[c]"), Tuple("[M].[M].[d]") };
            Assert.Equal(new[] { tuples[0], tuples[2] }, ActiveFormMdxBuilder.DistinctTuplesByColumn(form, tuples));
        }

        [Fact]
        public void ARowsTupleLeavesOutTheCrossDrillRowsAboveIt()
        {
            var form = new ActiveForm();
            form.CrossDrills.Add(new CrossDrill { CellReference = At(12, 2), RowsCount = 2 });
            form.CrossDrills.Add(new CrossDrill { CellReference = At(20, 2), RowsCount = 4 });
            Assert.Equal(3, form.GetTupleOnRowsN(15, 10));
            form.SkipCrossDrillCheck = true;
            Assert.Equal(5, form.GetTupleOnRowsN(15, 10));
        }
    }
}
