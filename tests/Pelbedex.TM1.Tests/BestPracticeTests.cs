using System.IO;
using ExcelDna.Integration;
using ExcelHost;
using Microsoft.Office.Interop.Excel;
using Pelbedex.TM1.BestPractices;
using Xunit;

namespace Pelbedex.TM1.Tests
{
    [Collection("TM1 server")]
    public class BestPracticeTests
    {
        private static Application Excel => (Application)ExcelDnaUtil.Application;

        [Fact]
        public void TheDbrFixWritesDbrwAndLeavesOtherFunctionsAlone()
        {
            Assert.Equal("=DBRW(\"Sample:Sales\",A1,B1)+DBRW(\"Sample:Sales\",A2,B2)", BestPracticeFix.SwitchDbrToDbrw("=DBR(\"Sample:Sales\",A1,B1)+dbr (\"Sample:Sales\",A2,B2)"));
            Assert.Equal("=DBRW(\"c\",A1)+MYDBR(A1)", BestPracticeFix.SwitchDbrToDbrw("=DBRW(\"c\",A1)+MYDBR(A1)"));
        }

        [Fact]
        public void TheHighlightColoursTheCellsInTheSettingsColoursAndPutsTheirOwnColoursBack()
        {
            var host = new Host(typeof(AddIn).Assembly.Location, new StringWriter());
            host.Run("new");
            var sheet = (Worksheet)Excel.ActiveSheet;
            sheet.Range["B2"].Interior.Color = 255;
            var session = new HighlightSession();
            session.MoveTo(sheet, new[] { "A1", "B2" });
            Assert.Equal(65535d, sheet.Range["A1"].Interior.Color);
            Assert.Equal(255d, sheet.Range["A1"].Font.Color);
            Assert.Equal(65535d, sheet.Range["B2"].Interior.Color);
            session.MoveTo(sheet, new[] { "C3" });
            Assert.Equal((int)XlColorIndex.xlColorIndexNone, sheet.Range["A1"].Interior.ColorIndex);
            Assert.Equal((int)XlColorIndex.xlColorIndexAutomatic, sheet.Range["A1"].Font.ColorIndex);
            Assert.Equal(255d, sheet.Range["B2"].Interior.Color);
            Assert.Equal(65535d, sheet.Range["C3"].Interior.Color);
            session.RestoreAll();
            Assert.Equal((int)XlColorIndex.xlColorIndexNone, sheet.Range["C3"].Interior.ColorIndex);
            // A cell highlighted twice gets back the colour it had before the first.
            session.MoveTo(sheet, new[] { "B2", "B2" });
            session.RestoreAll();
            Assert.Equal(255d, sheet.Range["B2"].Interior.Color);
            host.Run("quit");
        }

        [Fact]
        public void ARuleFileThatIsNoYamlGivesOneProblemAndNoRules()
        {
            CustomRuleSet rules = CustomRuleSet.Parse("rules: [unclosed");
            Assert.Empty(rules.Rules);
            Assert.Single(rules.Problems);
            Assert.Empty(CustomRuleSet.Parse("  ").Problems);
        }
    }
}
