using System.Collections.Generic;
using Pelbedex.TM1.AI.Tools.MdxForm;
using Pelbedex.TM1.AI.Tools.Slice;
using Pelbedex.TM1.BestPractices;
using Xunit;

namespace Pelbedex.TM1.Tests
{
    public class FormulaTextTests
    {
        [Fact]
        public void BestPracticeFixTurnsEveryDbrCallIntoDbrwAndLeavesTheRest()
        {
            Assert.Equal("=DBRW(\"c\",A1)+DBRW(\"c\",A2)", BestPracticeFix.SwitchDbrToDbrw("=DBR(\"c\",A1)+dbr (\"c\",A2)"));
            Assert.Equal("=DBRW(\"c\",A1)+XDBR(1)", BestPracticeFix.SwitchDbrToDbrw("=DBRW(\"c\",A1)+XDBR(1)"));
        }

        [Fact]
        public void FormulaPartsReadsAndRewritesTheArgumentsOfOneCall()
        {
            Assert.Equal(new List<string> { "\"a,b\"", "F(1, 2)", "C3" }, FormulaParts.CallArgs("SUBNM(\"a,b\", F(1, 2), C3)", "SUBNM"));
            Assert.Null(FormulaParts.CallArgs("SUBNMX(1)", "SUBNM"));
            Assert.Null(FormulaParts.CallArgs("F(a) & F(b)", "F"));
            Assert.Equal("=SUBNM(1, , new)", FormulaParts.ReplaceCallArg("=SUBNM(1)", "SUBNM", 2, "new"));
        }

        [Fact]
        public void FormulaPartsSplitsConcatenationsAndUnquotesLiterals()
        {
            Assert.Equal(new List<string> { "A1", "\"x & y\"", "B2" }, FormulaParts.Concat("=A1 & \"x & y\" & B2"));
            Assert.Equal("a\"b", FormulaParts.StringLiteral("\"a\"\"b\""));
            Assert.Null(FormulaParts.StringLiteral("\"a\"b\""));
            Assert.Equal("\"a\"\"b\"", FormulaParts.Quote("a\"b"));
            Assert.True(FormulaParts.IsCellRef("AB12"));
            Assert.False(FormulaParts.IsCellRef("$A$1"));
        }

        [Fact]
        public void ATitlesSubnmCallNamesTheFunctionAndKeepsItsInstanceWhenItsDimensionChanges()
        {
            Assert.Contains("SUBNM(\"Sample:Region\", \"East\")", ArcComposed.SubnmFormula("Sample", "Region", "Region", "East"));
            Assert.Contains("SUBNM(\"s:Product\", \"P1\")", ArcComposed.NewSubnmFormula("=SUBNM(\"s:Region\", \"East\")", "Region", "Product", null, "P1"));
        }

        [Fact]
        public void AfFormulaReplacesTheSubnmElementAndAppendsAMissingAlias()
        {
            Assert.Equal("=SUBNM(\"srv:Region\",\"\",\"West\",\"Name\")", AfFormula.ReplaceSubnmElement("=SUBNM(\"srv:Region\",\"\",\"East\")", "West", "Name"));
            Assert.Equal("=SUBNM(\"s:R\",\"\",\"West\",\"A\")", AfFormula.ReplaceSubnmElement("=SUBNM(\"s:R\",\"\",\"East\",\"A\")", "West", null));
        }

        [Fact]
        public void AfFormulaMapsTitleCellsOfAView()
        {
            var map = AfFormula.ExtractTitleCellRefs("=TM1RPTVIEW(\"s:c:1\",0,TM1RPTTITLE(\"s:C2\",$C$2),TM1RPTTITLE(\"nocell\",$C$3),tm1rpttitle(\"s:c2\",$D$2))");
            Assert.Single(map);
            Assert.Equal("$D$2", map["C2"]);
        }

        [Fact]
        public void AfFormulaPointsAnAxisAtASubsetARangeOrMdx()
        {
            const string row = "=TM1RPTROW(\"s:c:1\",\"s:Region\",\"All\",\"\",\"Name\",0,\"x\")";
            Assert.Equal("Region", AfFormula.GetAxisDimension(row));
            Assert.Equal("=TM1RPTROW(\"s:c:1\",\"s:Region\",\"Top\",'',\"Name\",0)", AfFormula.SetRowColSubsetName(row, "Top"));
            Assert.Equal("=TM1RPTROW(\"s:c:1\",\"s:Region\",'',Names3,\"Name\",0)", AfFormula.SetRowColElementsRange(row, "Names3"));
            Assert.Equal("=TM1RPTROW(\"s:c:1\",\"s:Region\",0,'',\"Name\",'',$A$1)", AfFormula.SetRowColMdxRef("=TM1RPTROW(\"s:c:1\",\"s:Region\",\"All\",\"\",\"Name\")", "$A$1"));
            Assert.Equal("=TM1RPTROW(\"s:c:1\",\"s:Region\",0,'',\"Name\",0,\"{[R].[R].[\"\"a\"\"]}\")", AfFormula.SetRowColInlineMdx(row, "{[R].[R].[\"a\"]}"));
            Assert.Equal("=TM1RPTROW(1,2,3)", AfFormula.SetRowColSubsetName("=TM1RPTROW(1,2,3)", "Top"));
        }

        [Fact]
        public void SubsetDeltaKeepsOrderAndIgnoresCase()
        {
            var current = new List<string> { "Q1", "Q2", "q1", "Q3" };
            Assert.Equal(new List<string> { "Q1", "q1" }, SubsetDelta.KeepOnly(current, new[] { "q1" }));
            Assert.Equal(new List<string> { "Q2", "Q3" }, SubsetDelta.Remove(current, new[] { "Q1" }));
        }
    }
}
