using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExcelDna.Integration;
using ExcelHost;
using Microsoft.Office.Interop.Excel;
using Pelbedex.TM1.Actions;
using Pelbedex.TM1.DB;
using Xunit;

namespace Pelbedex.TM1.Tests
{
    [Collection("TM1 server")]
    public class CoreJobTests
    {
        private const string Dbrw = "=DBRW(\"Sample:Sales\",\"France\",\"Feb\",\"Units\")";

        private static Host Start()
        {
            var host = new Host(typeof(AddIn).Assembly.Location, new StringWriter());
            host.Run("new");
            return host;
        }

        private static void Type(Host host, string cell, string text)
        {
            host.Run("select " + cell);
            host.Run("type " + cell + " " + text);
        }

        private static Application Excel => (Application)ExcelDnaUtil.Application;

        private static Range Cell(string address) => ((Worksheet)Excel.ActiveSheet).Range[address];

        // A member of a cube cell as the code sees it; Pelbedex.TM1.Member cannot be made here (its
        // expression formats are hidden texts), so the tests that need a parsed cell build it from this.
        private class TestMember : IMember
        {
            public TestMember(string dimension, string element) { Dimension = dimension; Hierarchy = dimension; Element = element; }
            public string Dimension { get; }
            public string Hierarchy { get; }
            public string Element { get; }
            public string HierarchyExpression => "[" + Dimension + "].[" + Hierarchy + "]";
            public bool IsCustomRollup => false;
        }

        [Fact]
        public void AValueTypedOverADbrwCellPutsTheFormulaItHeldBackIntoTheCell()
        {
            var host = Start();
            Type(host, "B2", Dbrw);
            Type(host, "B2", "5");
            Assert.Equal(Dbrw, (string)Cell("B2").Formula);
            host.Run("quit");
        }

        [Fact]
        public void ASpreadingCommandTypedOverADbrwCellPutsTheFormulaBackAndTurnsExcelEventsOnAgain()
        {
            var host = Start();
            Type(host, "C2", Dbrw);
            Type(host, "C3", Dbrw.Replace("Feb", "Mar"));
            Type(host, "C2", "SD100");
            Assert.Equal(Dbrw, (string)Cell("C2").Formula);
            Assert.True(Excel.EnableEvents);
            host.Run("quit");
        }

        [Fact]
        public void TheRuleTraceOpensTheTraceAddressOfTheActiveCellInABrowserWindow()
        {
            var host = Start();
            AddIn.activeFormula = new DBFormula { Instance = "Sample", Cube = "Sales", Tuple = new IMember[] { new TestMember("Region", "France"), new TestMember("Month", "Jan") } };
            AddIn.activeCell.Status = null;
            host.Run("press TraceRules");
            string cells = "(Cells=['Region%27%2C%27Region%27%2C%27France%27%2C%20%27Month%27%2C%27Month%27%2C%27Jan'])";
            Assert.Equal(AddIn.Settings.UrlInUse + "api/v1/Cubes('Sales')/tm1.TraceStringCellCalculation" + cells, AddIn.NotificationCentral().Windows.Last().Url);
            AddIn.activeCell.Status = "cellisupdateable";
            host.Run("press TraceRules");
            Assert.Equal(AddIn.Settings.UrlInUse + "api/v1/Cubes('Sales')/tm1.TraceCellCalculation" + cells, AddIn.NotificationCentral().Windows.Last().Url);
            host.Run("quit");
        }

        [Fact]
        public void TheCellAuditFindsTheDefineCalcCellsThatTheAuditedFormulaReferences()
        {
            var host = Start();
            Type(host, "A1", "=DefineCalc(\"*\",\"*\",\"[Region].[Nordics]\",\"[Region].[France]+[Region].[Germany]\")");
            Type(host, "B1", "=DBRW(\"Sample:Sales\",A1,\"Jan\",\"Units\")");
            string formula = (string)Cell("B1").Formula;
            Assert.True(CellAuditDialog.IsOfType(formula));
            var sources = AddIn.FindDefineCalcSources(Excel, FunctionHelper.ExtractFormulaParameters(formula));
            Assert.Equal("Nordics", sources["A1"].Definition.MemberName);
            Assert.Equal("A1", sources["A1"].SourceAddress);
            host.Run("quit");
        }

        [Fact]
        public void DefineCalcReturnsTheMemberNameAndRegistersTheDefinition()
        {
            var host = Start();
            Type(host, "D1", "=DefineCalc(\"Sales\",\"Sample\",\"[Region].[Region].[Iberia]\",\"[Region].[Region].[France]*2\")");
            host.Run("calc");
            Assert.Equal("Iberia", (string)Cell("D1").Value2);
            Assert.Equal("[Region].[Region].[France]*2", DefineCalcRegistry.FindByMemberName("Region", "Region", "iberia").Expression);
            host.Run("quit");
        }

        [Fact]
        public void TheStartLeavesTheLicenceInvalidAsNoLicenceCanBeVerified()
        {
            var host = Start();
            Assert.False(AddIn.License.IsValid);
            host.Run("quit");
        }

        [Fact]
        public void FormulaArgumentsSplitAtTopLevelCommasAndLoseTheirQuotes()
        {
            Assert.Equal(new[] { "Sample:Sales", "a,b", "IF(A1,B1,C1)", "say \"hi\"", "" },
                FunctionHelper.ExtractFormulaParameters("=DBRW(\"Sample:Sales\", \"a,b\", IF(A1,B1,C1), \"say \"\"hi\"\"\", )"));
            Assert.Empty(FunctionHelper.ExtractFormulaParameters("=NOW()"));
        }

        [Fact]
        public void EvaluatedArgumentsGiveTheValuesOfReferencesAndTheErrorNameForWhatCannotBeEvaluated()
        {
            var host = Start();
            Type(host, "E1", "Jan");
            Assert.Equal(new List<string> { "Sample:Sales", "Jan", "4", ExcelError.ExcelErrorValue.ToString() },
                FunctionHelper.ExtractFormulaParametersEvaluated(Excel, "=DBRW(\"Sample:Sales\",E1,4,NoSuchName)"));
            host.Run("quit");
        }

        [Fact]
        public void SpreadingCommandsAreRecognisedWithTheirDirections()
        {
            Assert.True(DataSpread.IsDataSpreadOperator("P100"));
            Assert.True(DataSpread.IsDataSpreadOperator("S+RD50"));
            Assert.True(DataSpread.IsDataSpreadOperator("C"));
            Assert.False(DataSpread.IsDataSpreadOperator("100"));
            Assert.False(DataSpread.IsDataSpreadOperator("Plan"));
            var direction = DataSpread.ExtractSpreadDirection("S+RD50");
            Assert.True(direction.IsRight && direction.IsDown && !direction.IsLeft && !direction.IsUp);
            Assert.True(DataSpread.ExtractSpreadDirection("P100").IsNone);
            Assert.True(DataSpread.ExtractSpreadDirection("RP<^10").IsLeft);
        }

        [Fact]
        public void DefineCalcNamesParseInTwoOrThreePartsAndTheExpressionIsRemappedToAnotherHierarchy()
        {
            var two = DefineCalcRegistry.ParseMun("[Region].[Nordics]");
            Assert.Equal(new[] { "Region", "Region", "Nordics" }, new[] { two.Dimension, two.Hierarchy, two.MemberName });
            Assert.Equal("Zones", DefineCalcRegistry.ParseMun("[Region].[Zones].[Nordics]").Hierarchy);
            Assert.Null(DefineCalcRegistry.ParseMun("Region.Nordics"));
            Assert.Equal("A]B", DefineCalcRegistry.ParseMun("[Region].[A]]B]").MemberName);
            var entry = new DefineCalcEntry { Dimension = "Region", Hierarchy = "Region", MemberName = "N", Expression = "[Region].[Region].[France]+[Region].[Region].[Germany]" };
            Assert.Equal("[Region].[Zones].[France]+[Region].[Zones].[Germany]", entry.RemapExpression("Region", "Zones"));
        }

        [Fact]
        public void DbFormulasAreEqualWhenTheirIdsAreEqual()
        {
            var a = new DBFormula { ID = "sample|sales#france|jan", Instance = "Sample" };
            var b = new DBFormula { ID = "sample|sales#france|jan", Instance = "Other" };
            var c = new DBFormula { ID = "sample|sales#france|feb" };
            Assert.True(a.Equals(b));
            Assert.Equal(a.GetHashCode(), b.GetHashCode());
            Assert.False(a.Equals(c));
        }
    }
}
