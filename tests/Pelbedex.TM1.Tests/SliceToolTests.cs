using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExcelHost;
using Newtonsoft.Json.Linq;
using Pelbedex.TM1.AI;
using Pelbedex.TM1.AI.Tools;
using Pelbedex.TM1.AI.Tools.Slice;
using Pelbedex.TM1.API;
using Xunit;

namespace Pelbedex.TM1.Tests
{
    [Collection("TM1 server")]
    public class SliceToolTests
    {
        // A tool's handler may queue its Excel work as a macro: the host runs the queue while the call waits.
        internal static ToolResult Call(string name, string arguments)
        {
            var call = Assistant.Tools.ExecuteAsync(new ToolCall { Id = "t", Name = name, Arguments = JObject.Parse(arguments) });
            while (!call.Wait(10)) ExcelDna.Integration.ExcelAsyncUtil.RunQueuedMacros();
            return call.Result;
        }

        [Fact]
        public void TheCatalogToolsOfTheStartListTheServersCubesViewsDimensionsAndElements()
        {
            var host = new Host(typeof(AddIn).Assembly.Location, new StringWriter());
            Assert.Contains("Sales", Call("list_cubes", "{instance:'Sample'}").Content);
            Assert.Contains("Overview", Call("list_views", "{instance:'Sample', cube:'sales'}").Content);
            string dimensions = Call("get_cube_dimensions", "{instance:'Sample', cube:'Sales'}").Content;
            Assert.True(dimensions.IndexOf("Region") < dimensions.IndexOf("Month") && dimensions.IndexOf("Month") < dimensions.IndexOf("Measure"));
            string elements = Call("get_hierarchy_elements", "{instance:'Sample', dimension:'Region', filter:'EUR'}").Content;
            Assert.Contains("France", elements);
            Assert.DoesNotContain("USA", elements);
            Assert.False(Call("list_views", "{instance:'Sample', cube:'Nothing'}").Success);
            host.Run("quit");
        }

        [Fact]
        public void TheInsertToolResolvesTheViewFromALooseNameAndRefusesAViewTheCubeLacks()
        {
            var host = new Host(typeof(AddIn).Assembly.Location, new StringWriter());
            host.Run("new");
            host.Run("select B2");
            JObject inserted = JObject.Parse(Call("slice-insert-form", "{instanceName:'Sample', cube:'Sales', viewName:'overview', chartLocationType:'none'}").Content);
            Assert.Equal(("Sales", "Overview"), ((string)inserted["cube"], (string)inserted["viewName"]));
            Assert.Equal("AF7", (string)JObject.Parse(Call("slice-insert-form", "{instanceName:'Sample', cube:'Sales', viewName:'overview', chartLocationType:'none', activeFormId:'AF7'}").Content)["activeFormId"]);
            Assert.False(Call("slice-insert-form", "{instanceName:'Sample', cube:'Sales', viewName:'Nothing', chartLocationType:'none'}").Success);
            host.Run("quit");
        }

        [Fact]
        public void TheRebuildToolRedrawsTheSheetsReports()
        {
            var host = new Host(typeof(AddIn).Assembly.Location, new StringWriter());
            host.Run("new");
            host.Run("type A20 =MDXFORM(\"R1\",\"Sample\",\"SELECT {[Month].[Jan]} ON 0, {[Region].[France]} ON 1 FROM [Sales]\")");
            host.Run("type B22 old");
            var sheet = (Microsoft.Office.Interop.Excel.Worksheet)host.Excel.ActiveSheet;
            sheet.Names.Add("TM1REFRESH_R1", sheet.Range["A20:C23"]);
            Assert.True(Call("rebuild_active_sheet", "{}").Success);
            Assert.Null(sheet.Range["B22"].Value2);
            host.Run("quit");
        }

        [Fact]
        public void TheFormEditsRefuseWhenNoFormIsAtTheSelection()
        {
            var host = new Host(typeof(AddIn).Assembly.Location, new StringWriter());
            host.Run("new");
            host.Run("select B2");
            Assert.Contains("dimensionName", Call("af_set_subset", "{elements:['France'], action:'add'}").Error);
            Assert.Contains("no active form", Call("af_set_subset", "{dimensionName:'Region', elements:['France'], action:'add'}").Error);
            Assert.False(Call("cross_drill_report", "{title:'Region:Region:World'}").Success);
            Assert.False(Call("list_drillthroughs", "{}").Success);
            host.Run("quit");
        }

        [Fact]
        public void AnElementMatchesByItsWholeNameThenItsStartThenAWordInside()
        {
            var host = new Host(typeof(AddIn).Assembly.Location, new StringWriter());
            var strategy = new DirectMatchStrategy();
            Dictionary<string, double> Scores(string text) => strategy.FindCandidates(Instances.Current["Sample"], "Month", "Month", text, new List<string>()).Result.ToDictionary(c => c.Element, c => c.Score);
            Assert.Equal(new Dictionary<string, double> { ["Q1"] = 1.0 }, Scores(" q1 "));
            Assert.Equal(new Dictionary<string, double> { ["Mar"] = 0.85 }, Scores("ma"));
            Assert.Equal(new Dictionary<string, double> { ["Jan"] = 0.6, ["Year"] = 0.6, ["Mar"] = 0.6 }, Scores("a"));
            Assert.Empty(Scores(""));
            // The element placed on an axis is the dimension's own name, not the text as typed.
            Assert.Equal("France", AfColumnHelper.ResolveAxisTargetAsync(Instances.Current["Sample"], "Region", "Region", new List<string>(), "france", "t").Result.Target.Element);
            host.Run("quit");
        }

        [Fact]
        public void AConditionalFormatNeedsItsValuesAndAFormatAndKnowsItsColoursAndOperators()
        {
            var plan = ConditionalFormat.Parse(JObject.Parse("{rules:[{operator:'between', value1:1, value2:5, format:{fillColor:'#FF0000', bold:true}}], else:{fontColor:'grey'}}"));
            Assert.Equal(1, plan.Rules.Single().Operator);
            Assert.Equal(0x0000FF, plan.Rules[0].Format.FillColor);
            Assert.Equal(ConditionalFormat.ResolveColor("gray"), plan.Else.FontColor);
            Assert.Throws<ConditionalFormat.CfParseException>(() => ConditionalFormat.Parse(JObject.Parse("{rules:[{operator:'between', value1:1, format:{bold:true}}]}")));
            Assert.Throws<ConditionalFormat.CfParseException>(() => ConditionalFormat.Parse(JObject.Parse("{rules:[{operator:'>', value1:1, format:{}}]}")));
            Assert.Throws<ConditionalFormat.CfParseException>(() => ConditionalFormat.Parse(JObject.Parse("{rules:[{operator:'>', value1:1, format:{fillColor:'mauve'}}]}")));
            Assert.Throws<ConditionalFormat.CfParseException>(() => ConditionalFormat.Parse(JObject.Parse("{else:{}}")));
            Assert.Throws<ConditionalFormat.CfParseException>(() => ConditionalFormat.Parse(JObject.Parse("{rules:[{operator:'>', value1:1, format:{bold:null}}]}")));
        }
    }
}
