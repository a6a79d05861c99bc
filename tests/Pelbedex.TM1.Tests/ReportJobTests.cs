using System.IO;
using ExcelHost;
using Microsoft.Office.Interop.Excel;
using Xunit;

namespace Pelbedex.TM1.Tests
{
    [Collection("TM1 server")]
    public class ReportJobTests
    {
        private static Host Start()
        {
            var host = new Host(typeof(AddIn).Assembly.Location, new StringWriter());
            host.Run("new");
            return host;
        }

        private static Range Cell(Host host, string address) => ((Worksheet)host.Excel.ActiveSheet).Range[address];

        [Fact]
        public void OnCalculateTheStartClearsAReportAreaBelowItsFormulaRow()
        {
            var host = Start();
            host.Run("type A20 =MDXFORM(\"R1\",\"Sample\",\"SELECT {[Month].[Jan]} ON 0, {[Region].[France]} ON 1 FROM [Sales]\")");
            host.Run("type A21 old");
            host.Run("type B23 old");
            Worksheet sheet = (Worksheet)host.Excel.ActiveSheet;
            sheet.Names.Add("TM1REFRESH_R1", sheet.Range["A20:C23"]);
            host.Run("calc");
            Assert.Null(Cell(host, "A21").Value2);
            Assert.Null(Cell(host, "B23").Value2);
            Assert.StartsWith("=MDXFORM(", (string)Cell(host, "A20").Formula);
            Assert.Equal(XlMousePointer.xlDefault, host.Excel.Cursor);
            host.Run("quit");
        }

        [Fact]
        public void MdxFormIsRefusedWhileTheLicenceIsInvalid()
        {
            var host = Start();
            host.Run("type K1 =MDXFORM(\"1\",\"Nowhere\",\"SELECT {} ON 0 FROM [Sales]\")");
            host.Run("calc");
            // Behind the gate the unknown server would be #VALUE!; the refusal is a hidden text.
            Assert.Null(Cell(host, "K1").Value2);
            host.Run("quit");
        }
    }
}
