using System.Collections.Generic;
using Pelbedex.TM1.AI.Tools.MdxForm;
using Pelbedex.TM1.API;
using Xunit;

namespace Pelbedex.TM1.Tests
{
    // The MDX rules the form tools rest on: the server's parse and check turned into a query and
    // written back, the shape check, and the set and structural edits the tools apply.
    public class MdxFormToolTests
    {
        const string Mdx = "SELECT {[Period].[Period].[Jan], [Period].[Period].[Feb]} ON COLUMNS, "
            + "{TM1SubsetAll([Region].[Region])} * {[Product].[Product].[P1]} ON ROWS FROM [Sales] "
            + "WHERE ([Version].[Version].[Actual])";

        // The check the server answers for Mdx: Period on columns, Region and Product on rows.
        const string Check = "{\"ID\":\"c1\",\"Cube\":{\"Name\":\"Sales\"},\"Axes\":["
            + "{\"Ordinal\":0,\"Cardinality\":2,\"Hierarchies\":[{\"Name\":\"Period\",\"Dimension\":{\"Name\":\"Period\"}}],\"Tuples\":[{\"Members\":[{\"Name\":\"Jan\"}]}]},"
            + "{\"Ordinal\":1,\"Cardinality\":3,\"Hierarchies\":[{\"Name\":\"Region\",\"Dimension\":{\"Name\":\"Region\"}},{\"Name\":\"Product\",\"Dimension\":{\"Name\":\"Product\"}}]}]}";

        static MdxQuery Parse(string mdx, string check, out string reason)
        {
            return MdxParser.FromParser(MDXParserResponse.Parse(mdx), MdxTm1.FromJson(check).Axes, out reason);
        }

        static MdxQuery Query()
        {
            return Parse(Mdx, Check, out string reason);
        }

        [Fact]
        public void AParsedQueryWritesBackAsTheSameMdx()
        {
            MdxQuery query = Parse(Mdx, Check, out string reason);

            Assert.Null(reason);
            Assert.Equal("Sales", query.Cube);
            Assert.Equal(new[] { "Region", "Product" }, query.Rows.ConvertAll(f => f.Dimension));
            Assert.Equal("{TM1SubsetAll([Region].[Region])}", query.Rows[0].Set);
            Assert.Equal("Actual", query.Headers[0].Element);
            Assert.Equal(Mdx, MdxWriter.Write(query));
        }

        [Fact]
        public void AStatementAFormCannotHoldIsRefusedWithItsReason()
        {
            Assert.Null(Parse("SELECT {[Period].[Period].[Jan]} ON COLUMNS FROM [Sales]", Check, out string reason));
            Assert.Contains("exactly two axes", reason);

            // Two crossjoined sets on columns, but the check names one hierarchy there.
            Assert.Null(Parse("SELECT {[Period].[Period].[Jan]} * {[Region].[Region].[North]} ON COLUMNS, {[Product].[Product].[P1]} ON ROWS FROM [Sales]", Check, out reason));
            Assert.Contains("do not match", reason);

            Assert.Null(Parse("SELECT {[Period].[Period].[Jan]} ON COLUMNS, {[Product].[Product].[P1]} ON PAGES FROM [Sales]", Check, out reason));
            Assert.Contains("PAGES", reason);
        }

        [Fact]
        public void TheShapeCheckRefusesMissingEmptyAndOversizedAxes()
        {
            Assert.Null(MdxTm1.ShapeError(MdxTm1.FromJson(Check)));
            Assert.Equal("Mdx has no COLUMNS/ROWS axes.", MdxTm1.ShapeError(MdxTm1.FromJson("{\"Axes\":[{\"Ordinal\":0,\"Cardinality\":2}]}")));
            Assert.Equal("ROWS is empty.", MdxTm1.ShapeError(MdxTm1.FromJson("{\"Axes\":[{\"Cardinality\":2},{}]}")));
            Assert.StartsWith("Mdx too large: 400 x 300", MdxTm1.ShapeError(MdxTm1.FromJson("{\"Axes\":[{\"Cardinality\":400},{\"Cardinality\":300}]}")));
            Assert.Equal("bad", MdxTm1.ShapeError(new MdxCheckResult { Error = "bad" }));
        }

        [Fact]
        public void ElementsAreAddedAndRemovedOnlyOnAnAxisSet()
        {
            MdxQuery query = Query();

            MdxEditResult added = MdxEdits.AddElements(query, "period", new[] { "Mar" }, null);
            Assert.True(added.Changed);
            Assert.Equal("{[Period].[Period].[Jan], [Period].[Period].[Feb], [Period].[Period].[Mar]}", added.Query.Columns[0].Set);
            Assert.Equal("{[Period].[Period].[Jan], [Period].[Period].[Feb]}", query.Columns[0].Set);

            MdxEditResult again = MdxEdits.AddElements(query, "Period", new[] { "Jan" }, null);
            Assert.False(again.Changed);
            Assert.Same(query, again.Query);

            Assert.Contains("sits on headers", MdxEdits.AddElements(query, "Version", new[] { "Budget" }, null).Error);
            Assert.Contains("is not on the query", MdxEdits.RemoveElements(query, "Year", new[] { "2024" }).Error);
            Assert.Equal("Mar: not found in columns, Period.", MdxEdits.RemoveElements(query, "Period", new[] { "Jan", "Mar" }).Error);
            Assert.Contains("would empty Period", MdxEdits.RemoveElements(query, "Period", new[] { "Jan", "Feb" }).Error);
            Assert.Equal("{[Period].[Period].[Feb]}", MdxEdits.RemoveElements(query, "Period", new[] { "jan" }).Query.Columns[0].Set);
            Assert.Equal("{[Period].[Period].[Jan]}", MdxSetEditor.AddMembers(null, "Period", "Period", new[] { "Jan" }, null));
        }

        [Fact]
        public void HeadersAreSetReplacedAndRemoved()
        {
            MdxQuery query = Query();

            MdxEditResult set = MdxEdits.SetHeader(query, "version", null, "Budget");
            Assert.Null(set.Query.Headers[0].Clause);
            Assert.EndsWith(" WHERE ([Version].[Version].[Budget])", MdxWriter.Write(set.Query));

            MdxEditResult added = MdxEdits.SetHeader(query, "Scenario", null, "Base");
            Assert.Equal("[Scenario].[Scenario].[Base]", MdxWriter.HeaderMember(added.Query.Headers[1]));

            Assert.Contains("sits on rows", MdxEdits.SetHeader(query, "Region", null, "North").Error);
            Assert.Equal("Removed Version from headers.", MdxEdits.RemoveHeader(query, "VERSION").Summary);
            Assert.Equal("Region has no header assignment.", MdxEdits.RemoveHeader(query, "Region").Error);
        }

        [Fact]
        public void MovesKeepEveryAxisFilledAndCarryTheirMembers()
        {
            MdxQuery query = Query();

            MdxEditResult toHeaders = MdxEdits.Move(query, "Product", null, MdxAxis.Headers, null, "P1");
            Assert.Equal(new[] { "Region" }, toHeaders.Query.Rows.ConvertAll(f => f.Dimension));
            Assert.Equal("P1", toHeaders.Query.Headers[1].Element);

            Assert.Contains("cannot be left empty", MdxEdits.Move(query, "Period", null, MdxAxis.Rows, null, null).Error);
            Assert.Contains("needs one element", MdxEdits.Move(query, "Region", null, MdxAxis.Headers, null, null).Error);
            Assert.Equal("Region already sits on rows.", MdxEdits.Move(query, "Region", null, MdxAxis.Rows, null, null).Error);

            MdxEditResult fromHeaders = MdxEdits.Move(query, "Version", null, MdxAxis.Columns, null, null);
            Assert.Empty(fromHeaders.Query.Headers);
            Assert.Equal("{[Version].[Version].[Actual]}", fromHeaders.Query.Columns[1].Set);

            MdxEditResult listed = MdxEdits.Move(query, "Region", null, MdxAxis.Columns, new[] { "North", "" }, null);
            Assert.Equal("{[Region].[Region].[North]}", listed.Query.Columns[1].Set);

            MdxEditResult fresh = MdxEdits.Move(query, "Account", null, MdxAxis.Rows, null, null);
            Assert.Equal("{[Account].[Account].members}", fresh.Query.Rows[2].Set);
        }

        [Fact]
        public void SwapsTradePlacesAndAHeaderTakesTheElementGiven()
        {
            MdxQuery query = Query();

            MdxEditResult axes = MdxEdits.Swap(query, "Period", "Product", null, null);
            Assert.Equal("Product", axes.Query.Columns[0].Dimension);
            Assert.Equal("Period", axes.Query.Rows[1].Dimension);

            MdxEditResult header = MdxEdits.Swap(query, "Version", "Region", null, "North");
            Assert.Equal("{[Version].[Version].[Actual]}", header.Query.Rows[0].Set);
            Assert.Equal("North", header.Query.Headers[0].Element);
            Assert.Contains("needs one element", MdxEdits.Swap(query, "Version", "Region", "x", null).Error);

            Assert.Equal("Swap needs two different dimensions.", MdxEdits.Swap(query, "Region", "REGION", null, null).Error);

            query.NonEmptyRows = true;
            MdxEditResult swapped = MdxEdits.SwapAxes(query);
            Assert.Equal(new[] { "Region", "Product" }, swapped.Query.Columns.ConvertAll(f => f.Dimension));
            Assert.True(swapped.Query.NonEmptyColumns);
            Assert.False(swapped.Query.NonEmptyRows);
        }
    }
}
