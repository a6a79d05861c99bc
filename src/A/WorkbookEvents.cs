using System;
using Pelbedex.TM1;
using Excel = Microsoft.Office.Interop.Excel;

namespace A
{
    /// <summary>Forwards workbook and worksheet events to the usage log when pulse logging is enabled.</summary>
    internal class WorkbookEvents
    {
        /// <summary>Logs the opening of a workbook.</summary>
        /// <param name="wb">The workbook.</param>
        public static void WorkbookOpen(Excel.Workbook wb)
        {
            // Exceptions are caught and logged so a logging failure never breaks Excel's workbook
            // event.
            try
            {
                // Add-in workbooks are skipped, and a null settings object counts as logging
                // disabled.
                if (!wb.IsAddin && AddIn.Settings?.EnablePulseLogging == true)
                {
                    l.a(wb);
                }
            }
            catch (Exception ex)
            {
                AddIn.Error(
                    abo.aic.Kh());
                AddIn.Error(ex);
            }
        }

        /// <summary>Writes a debug entry when a workbook is activated.</summary>
        /// <param name="wb">The workbook.</param>
        public static void WorkbookActivate(Excel.Workbook wb)
        {
            try
            {
                if (!wb.IsAddin && AddIn.Settings?.EnablePulseLogging == true)
                {

                    AddIn.Debug(abo.aic.KI(), wb.Name);
                }
            }
            catch (Exception ex)
            {
                AddIn.Error(
                    abo.aic.Ki());
                AddIn.Error(ex);
            }
        }

        /// <summary>Logs the closing of a workbook.</summary>
        /// <param name="wb">The workbook.</param>
        /// <param name="cancel"></param>
        public static void WorkbookBeforeClose(Excel.Workbook wb, ref bool cancel)
        {
            try
            {
                if (!wb.IsAddin && AddIn.Settings?.EnablePulseLogging == true)
                {
                    AddIn.Debug(
                        abo.aic.KJ(), wb.Name);

                    l.b(wb);
                }
            }
            catch (Exception ex)
            {
                AddIn.Error(
                    abo.aic.Kj());
                AddIn.Error(ex);
            }
        }

        /// <summary>Remembers the workbook name before a "save as" so the rename can be logged afterwards.</summary>
        /// <param name="wb">The workbook.</param>
        /// <param name="saveAsUi"></param>
        /// <param name="cancel"></param>
        public static void WorkbookBeforeSave(Excel.Workbook wb, bool saveAsUi, ref bool
            cancel)
        {
            try
            {
                if (!wb.IsAddin && AddIn.Settings?.EnablePulseLogging == true)
                {
                    AddIn.Debug(
                        abo.aic.KK(), wb.Name);

                    // Only a save through the save-as dialog records the current name, so the
                    // after-save handler can detect a rename; any other save clears a leftover name.
                    if (saveAsUi)
                    {
                        g.B().b(wb.Name);
                    }
                    else
                    {
                        g.B().b(
                            abo.aic.y());
                    }
                }
            }
            catch (Exception ex)
            {
                AddIn.Error(
                    abo.aic.Kk());
                AddIn.Error(ex);
            }
        }

        /// <summary>Logs the save of a workbook, or the close of the old name and the open of the new one after a rename.</summary>
        /// <param name="wb">The workbook.</param>
        /// <param name="success"></param>
        public static void WorkbookAfterSave(Excel.Workbook wb, bool success)
        {
            try
            {
                if (!wb.IsAddin && AddIn.Settings?.EnablePulseLogging == true)
                {
                    AddIn.Debug(
                        abo.aic.KL(), wb.Name);

                    // No name was recorded, so this was a plain save and only a save entry is
                    // logged.
                    if (string.IsNullOrEmpty(g.B().g()))
                    {
                        l.a(wb.Name);
                    }
                    else if (!g.B().g().Equals(wb.Name))
                    {
                        AddIn.Debug(
                            abo.aic.Kl(), g.B().g(), wb.Name);

                        l.B(g.B().g());
                        l.a(wb);

                        // The recorded name is reset so the next ordinary save is not taken for a
                        // rename.
                        g.B().b(
                            abo.aic.y());
                    }
                    else
                    {
                        // Same name as recorded: a plain save, and the recorded name is reset.
                        l.a(wb.Name);
                        g.B().b(
                            abo.aic.y());
                    }
                }
            }
            catch (Exception ex)
            {
                AddIn.Error(
                    abo.aic.KM());
                AddIn.Error(ex);
            }
        }

        /// <summary>Logs the activation of a worksheet.</summary>
        /// <param name="sheet"></param>
        public static void SheetActivate(object sheet)
        {
            try
            {
                // Sheet activation needs both pulse logging and its own switch enabled.
                if (AddIn.Settings?.EnablePulseLogging == true && AddIn.Settings?.EnableSheetActivateEvent == true)
                {
                    AddIn.Debug(
                        abo.aic.Km());

                    // The cast throws for a chart sheet; the catch below logs that case as an
                    // error.
                    Excel.Worksheet ws = (Excel.Worksheet)sheet;

                    // A worksheet whose parent is an add-in workbook is not logged.
                    if (!(ws.Parent as Excel.Workbook).IsAddin)
                    {
                        l.A(ws);
                    }
                }
            }
            catch (Exception ex)
            {
                AddIn.Error(
                    abo.aic.KN());
                AddIn.Error(ex);
            }
        }

        /// <summary>Logs the recalculation of a worksheet.</summary>
        /// <param name="sheet"></param>
        public static void SheetCalculate(object sheet)
        {
            try
            {
                // Recalculation can fire often, so it has its own switch besides pulse logging.
                if (AddIn.Settings?.EnablePulseLogging == true && AddIn.Settings?.EnableSheetCalculateEvent == true)
                {
                    AddIn.Debug(
                        abo.aic.Kn());

                    Excel.Worksheet ws = (Excel.Worksheet)sheet;

                    // Same add-in filter as sheet activation, applied per recalculated sheet.
                    if (!(ws.Parent as Excel.Workbook).IsAddin)
                    {
                        l.a(ws);
                    }
                }
            }
            catch (Exception ex)
            {
                AddIn.Error(
                    abo.aic.KO());
                AddIn.Error(ex);
            }
        }

    }
}
