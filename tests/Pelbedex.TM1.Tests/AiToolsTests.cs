using System.IO;
using ExcelHost;
using Newtonsoft.Json.Linq;
using Pelbedex.TM1.AI;
using Pelbedex.TM1.AI.Tools;
using Pelbedex.TM1.AI.Tools.Excel;
using Xunit;

namespace Pelbedex.TM1.Tests
{
    [Collection("TM1 server")]
    public class AiToolsTests
    {
        private static ToolResult Call(string name, string arguments)
        {
            return Assistant.Tools.ExecuteAsync(new ToolCall { Id = "t", Name = name, Arguments = JObject.Parse(arguments) }).Result;
        }

        [Fact]
        public void TheRestAccessToolRegisteredAtTheStartReadsTheTm1ServerAndRefusesABadPath()
        {
            var host = new Host(typeof(AddIn).Assembly.Location, new StringWriter());
            ToolResult cubes = Call("rest_access", "{method:'GET', path:'/api/v1/Cubes', instance:'Sample'}");
            Assert.True(cubes.Success);
            Assert.Contains("\"Sales\"", cubes.Content);
            Assert.False(Call("rest_access", "{method:'GET', path:'Cubes', instance:'Sample'}").Success);
            Assert.Contains("TM1 returned 404", Call("rest_access", "{method:'GET', path:'/Nothing', instance:'Sample'}").Error);
            host.Run("quit");
        }

        [Fact]
        public void TheFormatToolsFormatTheCellsTheyAreGivenAndRefuseAMissingRange()
        {
            var host = new Host(typeof(AddIn).Assembly.Location, new StringWriter());
            host.Run("new");
            var sheet = (Microsoft.Office.Interop.Excel.Worksheet)host.Excel.ActiveSheet;
            Assert.True(SliceToolTests.Call("format_cells", "{address:'Sheet1!B2', bold:true, fill:'#FFFF00'}").Success);
            Assert.Equal(true, sheet.Range["B2"].Font.Bold);
            Assert.Equal(0x00FFFF, System.Convert.ToInt32(sheet.Range["B2"].Interior.Color));
            Assert.False(SliceToolTests.Call("format_cells", "{bold:true}").Success);
            Assert.True(SliceToolTests.Call("format_cells", "{address:'Sheet1!B2', alignment:'right'}").Success);
            Assert.True(SliceToolTests.Call("format_cells", "{address:'Sheet1!B2', alignment:'general'}").Success);
            Assert.Equal((int)Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignGeneral, sheet.Range["B2"].HorizontalAlignment);
            Assert.True(SliceToolTests.Call("kairon_add_conditional_format", "{range:'Sheet1!A1:A3', rules:[{op:'gt', value:5, fillColor:'#FF0000'}]}").Success);
            Assert.Equal(1, sheet.Range["A1:A3"].FormatConditions.Count);
            Assert.False(SliceToolTests.Call("kairon_add_conditional_format", "{rules:[{op:'gt', value:5}]}").Success);
            host.Run("quit");
        }

        [Fact]
        public void TheToolsReadTheNumbersTheyAreGivenWhateverTheUsersCulture()
        {
            var host = new Host(typeof(AddIn).Assembly.Location, new StringWriter());
            host.Run("new");
            var sheet = (Microsoft.Office.Interop.Excel.Worksheet)host.Excel.ActiveSheet;
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                Assert.True(SliceToolTests.Call("write_cell_data", "{address:'Sheet1!A1', value:1.5}").Success);
                Assert.True(SliceToolTests.Call("write_grid_data", "{address:'Sheet1!A2', data:[[2.5]]}").Success);
                Assert.True(SliceToolTests.Call("format_cells", "{address:'Sheet1!A1', fontSize:10.5}").Success);
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
            Assert.Equal(1.5d, sheet.Range["A1"].Value2);
            Assert.Equal(2.5d, sheet.Range["A2"].Value2);
            Assert.Equal(10.5d, sheet.Range["A1"].Font.Size);
            host.Run("quit");
        }

        [Fact]
        public void AGridRowGivenAsOneValueIsWrittenIntoItsOneCell()
        {
            var host = new Host(typeof(AddIn).Assembly.Location, new StringWriter());
            host.Run("new");
            var sheet = (Microsoft.Office.Interop.Excel.Worksheet)host.Excel.ActiveSheet;
            Assert.True(SliceToolTests.Call("write_grid_data", "{address:'Sheet1!A1', data:[['Region','Total'],'US']}").Success);
            Assert.Equal("US", sheet.Range["A2"].Value2);
            Assert.Null(sheet.Range["B2"].Value2);
            host.Run("quit");
        }

        [Fact]
        public void TheClearingToolRefusesAnUnknownOperationAndTheInspectionListsOnlyTheCellsThatHoldSomething()
        {
            var host = new Host(typeof(AddIn).Assembly.Location, new StringWriter());
            host.Run("new");
            host.Run("type A1 5");
            host.Run("type A450 x");
            var sheet = (Microsoft.Office.Interop.Excel.Worksheet)host.Excel.ActiveSheet;
            Assert.False(SliceToolTests.Call("write_format_data", "{address:'Sheet1!A1', operation:'bogus'}").Success);
            Assert.Equal(5d, sheet.Range["A1"].Value2);
            string listed = SliceToolTests.Call("inspect_range", "{address:'Sheet1!A1:A450'}").Content;
            Assert.Contains("A450 = x", listed);
            Assert.DoesNotContain("A2 = ", listed);
            host.Run("quit");
        }

        [Fact]
        public void TheServerExplorerToolResolvesTheNamesAndSaysWhenNoExplorerWindowHostsThePage()
        {
            var host = new Host(typeof(AddIn).Assembly.Location, new StringWriter());
            Assert.Contains("not initialised", Call("open_in_server_explorer", "{instance:'Sample', target:'view', cube:'sales', view:'overview'}").Error);
            Assert.Contains("Nothing", Call("open_in_server_explorer", "{instance:'Sample', target:'view', cube:'Sales', view:'Nothing'}").Error);
            Assert.False(Call("open_in_server_explorer", "{instance:'Sample', target:'widget'}").Success);
            host.Run("quit");
        }

        [Fact]
        public void AnAddressSplitsIntoItsSheetWithoutQuotesAndTheLocalPart()
        {
            WriteTools.SplitSheetAndLocal("'Q1 Data'!B2", out string sheet, out string local);
            Assert.Equal(("Q1 Data", "B2"), (sheet, local));
            WriteTools.SplitSheetAndLocal("B2:C3", out sheet, out local);
            Assert.Equal((null, "B2:C3"), (sheet, local));
            WriteTools.SplitSheetAndLocal("!A1", out sheet, out local);
            Assert.Equal((null, "A1"), (sheet, local));
        }

        [Fact]
        public void AWrittenNumberBecomesANumberAndOtherTextStaysText()
        {
            Assert.Equal(1.5d, WriteTools.CoerceScalar("1.5"));
            Assert.Equal("abc", WriteTools.CoerceScalar("abc"));
        }

        [Fact]
        public void AHexColourBecomesTheBgrNumberAndAnythingElseIsRefused()
        {
            Assert.True(FormatTools.TryParseOleColor("#1F4E79", out int ole));
            Assert.Equal(0x794E1F, ole);
            Assert.False(FormatTools.TryParseOleColor("1F4E7", out ole));
            Assert.False(FormatTools.TryParseOleColor("GG0000", out ole));
        }
    }
}
