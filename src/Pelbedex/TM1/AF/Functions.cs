/*
 * Implements an Excel worksheet function, registered through Excel-DNA, that checks the add-in
 * state and its arguments, then looks up a TM1 server instance by name. If the instance is logged
 * in, it queues work to run later as a macro. That work finds the calling cell's worksheet and
 * adds a worksheet-level name on that cell when a lookup for an existing name fails. The cell
 * receives a status message right away, before the queued work runs.
 */
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using System;
using System.Linq;
using ExcelAPI = ExcelDna.Integration;


namespace Pelbedex.TM1.AF
{
    public static class Functions
    {
        #region Form

        /// <summary>
        /// Marked not thread-safe so Excel calls it on the main thread, where the calling cell can
        /// be read and macros can be queued.
        /// </summary>
        [ExcelFunction(Description = "Creates a data table", IsThreadSafe = false)]
        public static object MDXForm(
            [ExcelArgument(Name = "ID", Description = "ID")] string id,
            [ExcelArgument(Name = "Server", Description = "Server name")] string server,
            [ExcelArgument(Name = "MDX", Description = "MDX query")] string mdx,
            [ExcelArgument(Name = "Write Back", Description = "1 Yes, 0 No")] int writeBack,
            [ExcelArgument(Name = "Attributes", Description = "Attributes array. Dim:Hier:Attribute")] object[] attributes,
            [ExcelArgument(Name = "Format Range", Description = "Reference to format range. It must be 7 rows and 2 columns.")] object[] formatRange
        )
        {
            // Each guard returns a message into the cell instead of an Excel error, and the
            // license check runs first.
            if (!AddIn.License.IsValid)
                return Localization.Messages.InvalidLicense();
            if (App.FormulaWriteBack.Formatting.IsRunning())
                return Localization.Messages.Formatting();
            // Skipping the function wizard keeps macros from being queued while the user is still
            // editing the arguments.
            if (ExcelDnaUtil.IsInFunctionWizard())
                return Localization.Messages.Wizard();

            // The caller is captured now because the queued delegate runs outside this call, once
            // the calling context is gone.
            ExcelCell callingCell = FunctionHelper.CallingCell();
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(server) || string.IsNullOrEmpty(mdx))
            {
                AddIn.Error(Localization.Messages.MissingArguments(), callingCell.Address);
                return ExcelAPI.ExcelError.ExcelErrorValue;
            }

            // Get Instance
            Pelbedex.TM1.API.Instance instance;
            try
            {
                // The instance lookup can throw for an unknown server. The catch logs it with the
                // cell address and server and returns #VALUE!.
                instance = API.Instances.Current[server];
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, Localization.Messages.InstanceNotFound(), callingCell.Address, server);
                return ExcelAPI.ExcelError.ExcelErrorValue;
            }

            if (!instance.IsLoggedIn)
                return FunctionHelper.ErrorConnect(instance.Name);

            // A worksheet function cannot change names during recalculation, so that change is
            // deferred until Excel can run macros.
            ExcelAsyncUtil.QueueAsMacro(
            delegate
            {
                Workbook activeWorkbook = (ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application).ActiveWorkbook;
                Worksheet activeWorksheet = null;
                try
                {
                    string sheetName = callingCell.WorksheetName;
                    // Remove the Book Name infront of the Sheet Name
                    if (sheetName.StartsWith(Localization.Messages.SingleQuote()) && sheetName.Contains(Localization.Messages.Exclamation()))
                    {
                        int exclamIndex = sheetName.IndexOf(Localization.Messages.Exclamation());
                        // For example, with the quote at index 0 and the exclamation mark at index
                        // 10, characters 1 to 9 form the book name, and the text after index 10
                        // becomes the sheet name.
                        string bookName = sheetName.Substring(1, exclamIndex - 1);
                        activeWorkbook = (ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application).Workbooks.Cast<Workbook>()
                            .FirstOrDefault(w => string.Equals(w.Name, bookName, StringComparison.OrdinalIgnoreCase)) ?? activeWorkbook;
                        sheetName = sheetName.Substring(exclamIndex + 1).Trim();
                    }

                    // The sheet is looked up in the named workbook, or the active one when no book name is given or matched. If it is not found there, the
                    // error is logged and no name is added.
                    activeWorksheet = activeWorkbook.Worksheets[sheetName];
                }
                catch (Exception ex)
                {
                    // Returning here leaves the workbook names unchanged.
                    AddIn.Error(ex, Localization.Messages.ActiveSheet());
                    return;
                }

                // Check for Existing Name
                try
                {
                    Microsoft.Office.Interop.Excel.Names names = activeWorksheet.Names;
                    string sheetRowName = activeWorksheet.Name + Localization.Messages.ReferenceSeparator() + id;
                    // Names.Item throws when no name matches. The catch treats that as a missing
                    // name and adds one, while a successful lookup adds nothing.
                    object item = names.Item(sheetRowName);
                }
                catch
                {
                    Microsoft.Office.Interop.Excel.Range range = activeWorksheet.Cells[callingCell.Row, callingCell.Column] as Microsoft.Office.Interop.Excel.Range;
                    activeWorksheet.Names.Add(Localization.Messages.IdPrefix() + id, range);
                }
            });

            // This value shows in the cell immediately, whether or not the queued name change
            // later succeeds.
            return Localization.Messages.Formatting();
        }

        #endregion
    }
}
