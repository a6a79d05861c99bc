using System.IO;
using ExcelHost;
using Microsoft.Office.Interop.Excel;
using Pelbedex.TM1.AI.Tools.MdxForm;
using Xunit;

namespace Pelbedex.TM1.Tests
{
    public class MdxFormJobTests
    {
        [Fact]
        public void AFormIsFoundFromItsNamesAndOnlyASliceOverTheSheetRefusesItsEdits()
        {
            var host = new Host(typeof(AddIn).Assembly.Location, new StringWriter());
            host.Run("new");
            host.Run("type A20 =MDXFORM(\"F1\",\"Sample\",\"SELECT {[Month].[Jan]} ON 0 FROM [Sales]\",0)");
            Worksheet sheet = (Worksheet)host.Excel.ActiveSheet;
            sheet.Names.Add("MDXFORM.F1", sheet.Range["A20:C23"]);
            MdxFormLocator.Invalidate();
            var forms = MdxFormLocator.Find(sheet);
            Assert.Single(forms);
            Assert.Equal("F1", forms[0].Id);
            Assert.False(forms[0].WriteBack);
            Assert.False(MdxFormLocator.SheetHasActiveForms(sheet));
            sheet.Names.Add(MdxFormLocator.NameSlice + "F1", sheet.Range["A25:C26"]);
            Assert.True(MdxFormLocator.SheetHasActiveForms(sheet));
            host.Run("quit");
        }
    }
}
