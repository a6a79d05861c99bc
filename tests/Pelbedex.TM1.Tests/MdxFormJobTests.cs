using System.IO;
using ExcelHost;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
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
            host.Excel.ActiveWorkbook.Names.Add("MDXFORMWB7", sheet.Range["A1"]);
            Assert.Equal(new[] { "F1", "7" }, MdxFormLocator.WorkbookIds(host.Excel.ActiveWorkbook));
            Assert.False(forms[0].WriteBack);
            Assert.False(MdxFormLocator.SheetHasActiveForms(sheet));
            ActiveFormV2.ActiveForm.ActiveForms[Addin.ActiveFormMdxBuilder.SheetFullPath(sheet)] = new System.Collections.Concurrent.ConcurrentDictionary<string, ActiveFormV2.ActiveForm> { ["S1"] = new ActiveFormV2.ActiveForm() };
            Assert.True(MdxFormLocator.SheetHasActiveForms(sheet));
            ActiveFormV2.ActiveForm.ActiveForms.Clear();
            host.Run("quit");
        }

        [Fact]
        public void StylingAFormIsRefusedWhileTheLicenceIsInvalidAndItsPlanFormatsTheFormatBlock()
        {
            var host = new Host(typeof(AddIn).Assembly.Location, new StringWriter());
            host.Run("new");
            host.Run("type A20 =MDXFORM(\"F2\",\"Sample\",\"SELECT {[Month].[Jan]} ON 0 FROM [Sales]\",0,,B30:C36)");
            Worksheet sheet = (Worksheet)host.Excel.ActiveSheet;
            sheet.Names.Add("MDXFORM.F2", sheet.Range["A20:C23"]);
            // The names the render gives a drawn form (the render itself stops on a hidden text here).
            sheet.Names.Add(MdxFormLocator.NameSlice + "F2", sheet.Range["A21:C23"]);
            sheet.Names.Add(MdxFormLocator.NameSlicer + "F2", sheet.Range["B20:C20"]);
            sheet.Names.Add(MdxFormLocator.NameSlicerLabel + "F2", sheet.Range["A19:B19"]);
            MdxFormLocator.Invalidate();
            host.Run("select A21");
            Assert.False(SliceToolTests.Call("tm1_mdxform_style", "{values:{bold:true}}").Success);
            Assert.NotEqual(true, sheet.Range["C31"].Font.Bold);
            // The styling the tool would apply behind the gate: the block's value cells (second
            // column, rows 2 to 7) take the values style; the column header does not.
            MdxFormStyle.Apply(sheet.Range["B30:C36"], MdxFormStyle.Parse(JObject.Parse("{values:{bold:true}}")));
            Assert.Equal(true, sheet.Range["C31"].Font.Bold);
            Assert.Equal(true, sheet.Range["C36"].Font.Bold);
            Assert.NotEqual(true, sheet.Range["C30"].Font.Bold);
            host.Run("quit");
        }
    }
}
