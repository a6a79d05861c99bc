/*
 * Reacts to Excel workbook and worksheet events to feed WorkbookRegistry with usage data. Every
 * handler does work only when AddIn.Settings reports EnablePulseLogging and the workbook is not an
 * add-in. Every handler catches its own exceptions and passes them to AddIn.Error, so a failure
 * never reaches Excel. Saving is tracked in two steps. ApplyWorkbookFlag hands the pre-save name
 * to AddInConfig through b(). SyncActiveWorkbook then compares g() with the post-save name and
 * re-registers the workbook when they differ.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using System.Windows;
using NLog;
using NLog.Targets;
using NLog.Config;
using NLog.Layouts;
using System.Diagnostics;
using Pelbedex.TM1;

namespace Addin
{
    class WorkbookEvents
    {
        #region WORKBOOKS

        public static void HandleWorkbookOpen(Microsoft.Office.Interop.Excel.Workbook workbook)
        {
            try
            {
                // The null-conditional with `== true` treats a null AddIn.Settings as logging switched
                // off instead of throwing.
                if (!workbook.IsAddin && AddIn.Settings?.EnablePulseLogging == true)
                {
                    WorkbookRegistry.RegisterWorkbook(workbook);
                }
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, "Error activating workbook");
            }
        }

        public static void LogWorkbookEvent(Microsoft.Office.Interop.Excel.Workbook workbook)
        {
            try
            {
                if (!workbook.IsAddin && AddIn.Settings?.EnablePulseLogging == true)
                {
                    // Only writes a debug line; the registry is not touched.
                    AddIn.Debug("Deactivating workbook {0}", workbook.Name);
                }
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, "Error deactivating workbook");
            }
        }

        /// <summary>
        /// cancel is never read or set, so this handler never stops the close.
        /// </summary>
        public static void HandleWorkbookChange(Microsoft.Office.Interop.Excel.Workbook workbook, ref bool cancel)
        {
            try
            {
                if (!workbook.IsAddin && AddIn.Settings?.EnablePulseLogging == true)
                {
                    AddIn.Debug("Before close for {0}", workbook.Name);
                    WorkbookRegistry.CloseWorkbook(workbook);
                }
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, "Error closing workbook");
            }
        }

        public static void ApplyWorkbookFlag(Microsoft.Office.Interop.Excel.Workbook workbook, bool saveAsUi, ref bool cancel)
        {
            try
            {
                if (!workbook.IsAddin && AddIn.Settings?.EnablePulseLogging == true)
                {
                    AddIn.Debug("Before save event for {0}", workbook.Name);
                    // Only a Save As passes the current, pre-save name to AddInConfig;
                    // SyncActiveWorkbook later reads it through g() and clears it with
                    // b(string.Empty). Any other save clears a leftover name first.
                    if (saveAsUi)
                    {
                        AddInConfig.Instance().SetSaveAsName(workbook.Name);
                    }
                    else
                    {
                        AddInConfig.Instance().SetSaveAsName(string.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, "Error saving workbook file");
            }
        }

        /// <summary>
        /// success is not read, so a failed save takes the same path.
        /// </summary>
        public static void SyncActiveWorkbook(Microsoft.Office.Interop.Excel.Workbook workbook, bool success)
        {
            try
            {
                if (!workbook.IsAddin && AddIn.Settings?.EnablePulseLogging == true)
                {
                    AddIn.Debug("Check workbook after save for {0}", workbook.Name);
                    // An empty g() means no Save As name was handed over, so the workbook is
                    // released under its current name.
                    if (string.IsNullOrEmpty(AddInConfig.Instance().SaveAsName()))
                    {
                        WorkbookRegistry.ReleaseWorkbook(workbook.Name);
                    }
                    else
                    {
                        // Example: a Save As from Book1.xlsx to Plan.xlsx. g() returns
                        // "Book1.xlsx" while workbook.Name is "Plan.xlsx", so the old name is
                        // marked closed, the workbook is registered again and the stored name is
                        // cleared. When the names match, the save is logged as a plain save and
                        // the stored name is still cleared.
                        if (!AddInConfig.Instance().SaveAsName().Equals(workbook.Name))
                        {
                            AddIn.Debug("New workbook {0} from old {1}", AddInConfig.Instance().SaveAsName(), workbook.Name);
                            WorkbookRegistry.MarkWorkbookClosed(AddInConfig.Instance().SaveAsName());
                            WorkbookRegistry.RegisterWorkbook(workbook);
                        }
                        else
                        {
                            WorkbookRegistry.ReleaseWorkbook(workbook.Name);
                        }
                        AddInConfig.Instance().SetSaveAsName(string.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, "Error after saving workbook file");
            }
        }
        #endregion
        #region WORKSHEETS

        public static void OnSheetActivate(object sheet)
        {
            try
            {
                // Needs both the pulse switch and the sheet-activate switch; the add-in check
                // comes after the cast, on the sheet's parent workbook.
                if (AddIn.Settings?.EnablePulseLogging == true && AddIn.Settings?.EnableSheetActivateEvent == true)
                {
                    // A sheet that is not a Worksheet, such as a chart sheet, fails this cast and
                    // is only logged by the catch below.
                    Microsoft.Office.Interop.Excel.Worksheet worksheet = (Microsoft.Office.Interop.Excel.Worksheet)sheet;
                    AddIn.Debug("SheetActivate event for {0}", worksheet.Name);
                    if (!(worksheet.Parent as Microsoft.Office.Interop.Excel.Workbook).IsAddin)
                    {
                        WorkbookRegistry.RecordSheetSave(worksheet);
                    }
                }
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, "Error activating worksheet");
            }
        }

        public static void OnSheetCalculate(object sheet)
        {
            try
            {
                // Gated like OnSheetActivate, but on the sheet-calculate switch, and it calls
                // RecordSheetOpen instead.
                if (AddIn.Settings?.EnablePulseLogging == true && AddIn.Settings?.EnableSheetCalculateEvent == true)
                {
                    Microsoft.Office.Interop.Excel.Worksheet worksheet = (Microsoft.Office.Interop.Excel.Worksheet)sheet;
                    AddIn.Debug("Calculate event for sheet {0}", worksheet.Name);
                    if (!(worksheet.Parent as Microsoft.Office.Interop.Excel.Workbook).IsAddin)
                    {
                        WorkbookRegistry.RecordSheetOpen(worksheet);
                    }
                }
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, "Error calculating worksheet");
            }
        }
        #endregion
    }
}
