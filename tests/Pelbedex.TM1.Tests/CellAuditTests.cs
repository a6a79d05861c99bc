using System.Collections.Generic;
using System.Linq;
using Pelbedex.TM1.UDF;
using Pelbedex.TM1.UI;
using Xunit;

namespace Pelbedex.TM1.Tests
{
    public class CellAuditTests
    {
        private static readonly string[] SalesDimensions = { "Region", "Product", "Month" };

        private static CellAuditParseResult Parse(string formula, string[] parameters, string[] evaluated, string[] dimensions)
        {
            return CellAuditParser.Parse(formula, parameters.ToList(), evaluated.ToList(), dimensions);
        }

        private static string Members(CellAuditParseResult result)
        {
            return string.Join(" ", result.Members.Select(m => m.Dimension + "/" + m.Hierarchy + "/" + m.Name + "@" + m.Reference));
        }

        [Fact]
        public void ACubeCellFormulaGivesOneMemberPerDimensionInOrderWithItsHierarchyAndEachMemberOfASet()
        {
            CellAuditParseResult dbrw = Parse("=DBRW(\"Sample:Sales\",A1,B1,C1)",
                new[] { "\"Sample:Sales\"", "A1", "B1", "C1" }, new[] { "Sample:Sales", "North", "Alt:Bikes", "{Jan,Feb}" }, SalesDimensions);
            Assert.Equal(FunctionType.DBRW, dbrw.FunctionType);
            Assert.Equal(("Sample", "Sales"), (dbrw.InstanceCube.Instance, dbrw.InstanceCube.Name));
            Assert.Equal("Region/Region/North@A1 Product/Alt/Bikes@B1 Month/Month/Jan@C1 Month/Month/Feb@C1", Members(dbrw));
            Assert.Null(dbrw.ParameterCountWarning);

            CellAuditParseResult dbs = Parse("=DBS(5,\"Sample:Sales\",A1,B1,C1)",
                new[] { "5", "\"Sample:Sales\"", "A1", "B1", "C1" }, new[] { "5", "Sample:Sales", "North", "Bikes", "Jan" }, SalesDimensions);
            Assert.Equal("Sales", dbs.InstanceCube.Name);
            Assert.Equal("Region/Region/North@A1 Product/Product/Bikes@B1 Month/Month/Jan@C1", Members(dbs));

            CellAuditParseResult dbr = Parse("=DBR(\"Sample:Sales\",A1,B1,C1)",
                new[] { "\"Sample:Sales\"", "A1", "B1", "C1" }, new[] { "Sample:Sales", "North", "Bikes", "Jan" }, SalesDimensions);
            Assert.Equal("Region/Region/North@A1 Product/Product/Bikes@B1 Month/Month/Jan@C1", Members(dbr));
        }

        [Fact]
        public void ADbhFormulaPairsEachHierarchyWithItsElementAndListsTheDimensionsItLeavesOut()
        {
            CellAuditParseResult dbh = Parse("=DBH(\"Sample:Sales\",\"Region\",A1,\"Month:Fiscal\",B1)",
                new[] { "\"Sample:Sales\"", "\"Region\"", "A1", "\"Month:Fiscal\"", "B1" }, new[] { "Sample:Sales", "Region", "North", "Month:Fiscal", "Jan" }, SalesDimensions);
            Assert.Equal("Region/Region/North@A1 Month/Fiscal/Jan@B1", Members(dbh));
            Assert.Equal(new List<string> { "Product" }, dbh.MissingDimensions);
        }

        [Fact]
        public void ASubnmGivesItsElementInTheDimensionOrTheThirdPartsHierarchyWithSubsetAndAlias()
        {
            CellAuditParseResult subnm = Parse("=SUBNM(\"Sample:Region\",\"Top\",A1,\"Code\")",
                new[] { "\"Sample:Region\"", "\"Top\"", "A1", "\"Code\"" }, new[] { "Sample:Region", "Top", "North", "Code" }, null);
            Assert.Equal("Region/Region/North@A1", Members(subnm));
            Assert.Equal(("Top", "Code"), (subnm.SubsetName, subnm.AliasName));

            CellAuditParseResult hierarchy = Parse("=SUBNM(\"Sample:Region:Alt\",\"\",A1)",
                new[] { "\"Sample:Region:Alt\"", "\"\"", "A1" }, new[] { "Sample:Region:Alt", "", "North" }, null);
            Assert.Equal("Region/Alt/North@A1", Members(hierarchy));
        }

        [Fact]
        public void ADbraGivesItsElementAndTheAttribute()
        {
            CellAuditParseResult dbra = Parse("=DBRA(\"Sample:Region\",A1,\"Manager\")",
                new[] { "\"Sample:Region\"", "A1", "\"Manager\"" }, new[] { "Sample:Region", "North", "Manager" }, null);
            Assert.Equal(FunctionType.DBRA, dbra.FunctionType);
            Assert.Equal("Region/Region/North@A1", Members(dbra));
            Assert.Equal("Manager", dbra.AttributeName);
        }
    }
}
