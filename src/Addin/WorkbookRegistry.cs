/*
 * Tracks every open workbook in one static dictionary keyed by workbook name, with one
 * TransferRecord per workbook. The record holds the workbook's origin, size, calculation mode,
 * links and version name, plus a SheetInfo for each worksheet. RegisterWorkbook must run first: it
 * builds the record through CreateWorkbookInfo and CreateSheetInfo, flags it, and hands the
 * workbook to WorkbookLogger. RecordSheetOpen and RecordSheetSave later update the matching
 * SheetInfo, MarkWorkbookClosed stamps and logs the close, and RemoveWorkbookInfo drops the entry.
 * Every update does nothing for a name that was never registered or has been removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;

namespace Addin
{
    static class WorkbookRegistry
    {
        /// <summary>
        /// Created by the first RegisterWorkbook, so lookups before then return null. Keys are
        /// compared case-sensitively and equal record.Address, which is the workbook name.
        /// </summary>
        private static Dictionary<string, TransferRecord> workbooks;

        /// <summary>
        /// Returns the named built-in document property. Only when reading it throws does it try
        /// the custom property of the same name. If both throw, the default text is returned, so
        /// callers always get a value rather than an exception.
        /// </summary>
        private static String GetDocumentProperty(Microsoft.Office.Interop.Excel.Workbook workbook, String propertyName)
        {
            string value = Localization.Messages.DefaultText();

            try
            {
                DocumentProperty property = workbook.BuiltinDocumentProperties[propertyName];

                value = property.Value;
            }
            catch (Exception e)
            {
                Pelbedex.TM1.AddIn.Debug(e, "Error retrieving BuiltinDocumentProperties for workbook {0} and property {1}", workbook.Name, propertyName);

                try
                {
                    DocumentProperty property = workbook.CustomDocumentProperties[propertyName];

                    value = property.Value;
                }
                catch (Exception e1)
                {

                    Pelbedex.TM1.AddIn.Debug(e1, "Error retrieving CustomDocumentProperties for workbook {0} and property {1}", workbook.Name, propertyName);
                }
            }
            return value;
        }

        /// <summary>
        /// Counts the SheetInfo entries whose sheet type is not Labels.Text13, and returns 0 for a
        /// null record or an empty list. For example, four sheets with one of that type give 3.
        /// </summary>
        private static int CountActiveSheets(TransferRecord record)
        {
            int count = 0;

            if (record != null && record.Items != null && record.Items.Count > 0)
            {
                foreach (SheetInfo sheetInfo in record.Items)
                {
                    if (!sheetInfo.ElementFilter.Equals(Labels.Text13))
                    {
                        count++;
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Sets record.Format to the library, saved or unsaved source type. A workbook is a library
        /// only when its full name contains the host file name from the Labels.Text09 environment
        /// variable and its name starts with TM1Library_R. Otherwise a non-empty Path means it has
        /// been saved to disk.
        /// </summary>
        private static void SetSourceInfo(Microsoft.Office.Interop.Excel.Workbook workbook, TransferRecord record)
        {
            string hostFileName = Environment.GetEnvironmentVariable(Labels.Text09);
            Pelbedex.TM1.AddIn.Debug("Work-1602 A(Workbook,t) Source data: wb name={0}, FullName={1}, CommonLibraryHostFileName={2}", workbook.Name, workbook.FullName, hostFileName);

            if (hostFileName != null && workbook.FullName.Contains(hostFileName)&& workbook.Name.StartsWith("TM1Library_R"))
            {
                record.Format = Localization.Messages.LibrarySourceType();

                string source = GetDocumentProperty(workbook, Localization.Messages.PrimaryUrlProperty());
                Pelbedex.TM1.AddIn.Debug("Work-1602 A(Workbook,t), get URL from CustomDocumentProperties: WB={0}, Source={1}", workbook.Name, source);

                // The secondary URL property is read only when the primary one is empty.
                if (source == null || source.Length <= 0)
                {
                    source = GetDocumentProperty(workbook, Localization.Messages.SecondaryUrlProperty());
                    Pelbedex.TM1.AddIn.Debug("Work-1602 A(Workbook,t), get URL from BuiltInDocumentProperties: WB={0}, Source={1}", workbook.Name, source);
                }

                if (source != null && source.Length > 0)
                {
                    // Keeps the text after the last backslash: for \\srv\lib\Plan.xlsm this is
                    // Plan.xlsm. With no backslash, LastIndexOf gives -1 and the whole source is
                    // kept.
                    record.City = source.Substring(source.LastIndexOf('\\') + 1);

                    record.Region = source;
                }
            }
            else if (workbook.Path != null && workbook.Path.Length > 0)
            {
                record.Format = Localization.Messages.SavedSourceType();
            }
            else
            {
                record.Format = Localization.Messages.UnsavedSourceType();
            }

            Pelbedex.TM1.AddIn.Debug("Work-1602 A(Workbook,t), get UsrFriendlyName={0}, Source={1}, TabType={2}", record.City, record.Region, record.Format);
        }

        /// <summary>
        /// Builds the workbook-level record without its sheet list. Address must stay equal to the
        /// workbook name, because it becomes the dictionary key that FindWorkbookInfo searches by.
        /// Failures while measuring the file are caught, but the interop reads for password, VBA
        /// project and links are not, so an error there reaches RegisterWorkbook.
        /// </summary>
        private static TransferRecord CreateWorkbookInfo(Microsoft.Office.Interop.Excel.Workbook workbook)
        {
            Pelbedex.TM1.AddIn.Debug("Work-1602 A(Workbook), get workbook wrapper for \"{0}\"", workbook.Name);
            TransferRecord record = new TransferRecord();

            // Fresh upper-case GUIDs, so a workbook registered again after removal gets new
            // identifiers.
            record.Alias = Guid.NewGuid().ToString().ToUpper();

            record.Name = Guid.NewGuid().ToString().ToUpper();

            record.Address = workbook.Name;

            record.City = workbook.Name;

            record.Region = workbook.FullNameURLEncoded;

            record.Country = workbook.FullNameURLEncoded;

            record.IsFlagged = false;

            SetSourceInfo(workbook, record);

            record.Created = DateTime.Now;

            record.Updated = DateTime.Now;

            record.Label = Environment.GetEnvironmentVariable(Labels.Text10);

            record.Description = Environment.GetEnvironmentVariable(Labels.Text08);

            // Encodes the calculation mode: 1 for automatic or semi-automatic, 3 for manual. The
            // mode is read from the Excel application, so it is the session setting, not a
            // per-workbook one.
            record.Width = 1;

            Microsoft.Office.Interop.Excel.XlCalculation xlCalculation = ((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application).Calculation;

            if (xlCalculation.Equals(XlCalculation.xlCalculationManual))
            {
                record.Width = 3;
            }

            // Sheets.Count includes chart sheets, while the sheet list built later holds only
            // worksheets.
            record.OffsetX = workbook.Sheets.Count;

            record.OffsetY = 0;

            System.Array array;
            try
            {
                string sourceUrl = record.Country;

                if (string.IsNullOrEmpty(sourceUrl))
                {
                    sourceUrl = workbook.FullName;
                }

                string fullPath = sourceUrl != null
                    ? Uri.UnescapeDataString(sourceUrl)
                    : string.Empty;

                record.Region = fullPath;

                if (Uri.TryCreate(fullPath, UriKind.Absolute, out Uri uri) && uri.IsFile)
                {
                    fullPath = uri.LocalPath;
                }

                long fileLength = 1;

                if (System.IO.File.Exists(fullPath))
                {
                    fileLength = new System.IO.FileInfo(fullPath).Length;
                }
                else
                {
                    Pelbedex.TM1.AddIn.Debug("Work-1705 A(Workbook), source file missing, falling back to length=1. Path={0}", fullPath);
                }

                // Clamps the length into an int: a 3 GB file is stored as int.MaxValue.
                record.Height = (int)(fileLength > int.MaxValue ? int.MaxValue : fileLength);
            }
            catch (Exception e)
            {
                Pelbedex.TM1.AddIn.Warn(e, "Error retrieving the file lenght for the workbook '{0}'. It will be saved with 1 byte", workbook.Name);

                record.Height = 1;
            }

            record.IsActive = workbook.HasPassword;

            record.IsLoaded = workbook.HasVBProject;

            // LinkSources gives an array of linked workbook names, or no array when there are
            // none, which the as-cast turns into null. Any link sets IsSaved.
            array = workbook.LinkSources(XlLink.xlExcelLinks) as System.Array;

            if (array != null && array.Length > 0)
            {
                Pelbedex.TM1.AddIn.Debug("Work-1555 A(Workbook), workbook {0} is using XLM and has {1} linked workbooks", record.Address, array.Length);

                record.IsSaved = true;
            }
            else
            {
                Pelbedex.TM1.AddIn.Debug("Work-1555 A(Workbook), workbook {0} is not using XLM", record.Address);
            }

            record.IsPinned = false;

            if (AddInConfig.Instance().IsVersionCheckEnabled())
            {
                try
                {
                    // Names.Item throws when the version name is not defined, so reaching the next
                    // line means the name exists and the workbook is pinned. Its value is read
                    // only for the log.
                    Pelbedex.TM1.AddIn.Debug("Work-16828 A(Workbook) Retrieving names for workbook {0} = '{1}'", workbook.Name
                        , workbook.Names.Item(Localization.Messages.VersionNameKey(), System.Type.Missing, System.Type.Missing).Value);

                    record.IsPinned = true;
                }
                catch (Exception)
                {
                    Pelbedex.TM1.AddIn.Debug("Work-16828 No BLM version name defined in the Workbook {0}. Will not be a BLM Workbook.", workbook.Name);
                }
            }

            Pelbedex.TM1.AddIn.Debug("Work-1602 A(Workbook), initial workbook wwrapper has been created successfully for workbook {0}", workbook.Name);

            return record;
        }

        private static SheetInfo CreateSheetInfo(TransferRecord record, Microsoft.Office.Interop.Excel.Worksheet worksheet)
        {
            return CreateSheetInfo(record, null, worksheet, false);
        }

        private static SheetInfo CreateSheetInfo(TransferRecord record, Microsoft.Office.Interop.Excel.Worksheet worksheet, bool isOpening)
        {
            return CreateSheetInfo(record, null, worksheet, isOpening);
        }

        /// <summary>
        /// Fills a SheetInfo from the worksheet, reusing the given instance so that RecordSheetSave
        /// refreshes the entry already in the record; a new one is created when it is null, which
        /// the two shorter overloads always cause. It also updates the parent record. Caption takes
        /// the last non-empty server name seen across sheets, and Source collects each distinct
        /// server-and-user entry.
        /// </summary>
        private static SheetInfo CreateSheetInfo(TransferRecord record, SheetInfo sheetInfo, Microsoft.Office.Interop.Excel.Worksheet worksheet, bool isOpening)
        {
            Pelbedex.TM1.AddIn.Trace("VBA-821: A(Workbook,U,Worksheet) Retrieving sheet wrapper for sheet '{0}'. WB = {1}", worksheet.Name, record.Address);

            if (sheetInfo == null)
            {
                sheetInfo = new SheetInfo();
            }

            sheetInfo.SheetName = worksheet.Name;
            sheetInfo.ElementKey = worksheet.Name;

            SheetInspector inspector = new SheetInspector(worksheet);
            sheetInfo.CubeName = inspector.GetModelName();
            sheetInfo.ViewName = inspector.GetUserName();

            sheetInfo.ViewOwner = inspector.GetServerName();

            if (!string.IsNullOrEmpty(sheetInfo.ViewOwner))
            {
                record.Caption = sheetInfo.ViewOwner;
            }

            Pelbedex.TM1.AddIn.Trace("VBA-821: A(Workbook,U,Worksheet) Sheet '{0}' Namepace '{1}'", worksheet.Name, sheetInfo.ViewOwner);

            // Sheets whose server name equals Labels.Text12 add nothing to Source. Other sheets
            // add their server, the namespace separator and the user name, or Labels.Text11 when
            // there is no user. An entry already contained in Source is not added again, so two
            // sheets with the same server and user appear once.
            if (!sheetInfo.ViewOwner.Equals(Labels.Text12))
            {
                string entry = sheetInfo.ViewOwner + Localization.Messages.NamespaceSeparator();

                if (string.IsNullOrEmpty(sheetInfo.ViewName))
                {
                    entry += Labels.Text11;
                }
                else
                {
                    entry += sheetInfo.ViewName;
                }

                if (string.IsNullOrEmpty(record.Source))
                {
                    record.Source = entry;
                }
                else
                {
                    if (!record.Source.Split(new[] { Localization.Messages.ListSeparator() }, StringSplitOptions.None).Contains(entry))
                    {
                        record.Source = record.Source + Localization.Messages.ListSeparator() + entry;
                    }
                }

                Pelbedex.TM1.AddIn.Trace("VBA-821: A(Workbook,U,Worksheet) Distinct Namepaces aggregated in the Workbook '{0}': '{1}'", record.Address, record.Source);
            }

            sheetInfo.ElementFilter = inspector.GetSheetType();

            // Both counters are reset on every call. After a save refresh, RecordSheetSave's
            // increment therefore leaves Status at 1, and the next RecordSheetOpen records an open
            // again.
            sheetInfo.Status = 0;
            sheetInfo.ChangeCount = 0;

            String activeSheetName = Localization.Messages.DefaultText();
            // ActiveSheet can be a chart sheet, which the as-cast turns into null. The default
            // text then stays as the name, and no sheet matches it.
            Microsoft.Office.Interop.Excel.Worksheet activeSheet = worksheet.Application.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;

            if (activeSheet != null)
            {
                activeSheetName = activeSheet.Name;
            }

            if (activeSheetName.Equals(sheetInfo.SheetName))
            {
                sheetInfo.Owner = System.Environment.GetEnvironmentVariable(Labels.Text08);

                sheetInfo.LastActivated = System.DateTime.Now;

                if (isOpening)
                {
                    sheetInfo.Status = 1;
                }
            }

            sheetInfo.RowCount = inspector.GetColumnCount();

            sheetInfo.ColumnCount = inspector.GetRowCount();

            sheetInfo.CellCount = inspector.GetCellCount();

            sheetInfo.FormulaCount = inspector.GetPivotTableCount();

            inspector = null;

            Pelbedex.TM1.AddIn.Trace("VBA-821: A(Workbook,U,Worksheet) Retrieved successfully sheet wrapper for sheet '{0}'. WB = {1}", worksheet.Name, record.Address);

            return sheetInfo;
        }

        /// <summary>
        /// Finds the record through the sheet's parent workbook name and rebuilds the matching
        /// SheetInfo in place, then stores the user, the time and one more save. Nothing happens
        /// for an unregistered workbook or for a sheet added after registration, because only the
        /// sheets present at registration are in Items.
        /// </summary>
        public static void RecordSheetSave(Microsoft.Office.Interop.Excel.Worksheet worksheet)
        {
            Pelbedex.TM1.AddIn.Trace("VBA-821: A(Worksheet) Updating sheet \"{0}\"...", worksheet.Name);

            TransferRecord record = FindWorkbookInfo((worksheet.Parent as Microsoft.Office.Interop.Excel.Workbook).Name);

            if (record != null)
            {
                foreach (SheetInfo sheetInfo in record.Items)
                {
                    if (sheetInfo.SheetName.Equals(worksheet.Name))
                    {
                        CreateSheetInfo(record, sheetInfo, worksheet, false);
                        sheetInfo.Owner = System.Environment.GetEnvironmentVariable(Labels.Text08);
                        sheetInfo.LastActivated = System.DateTime.Now;

                        sheetInfo.Status++;
                    }
                }
            }
        }

        /// <summary>
        /// Records only the first open since the SheetInfo was built or refreshed: the user and
        /// time are stored and ChangeCount goes from 0 to 1. Later opens do nothing until a save
        /// refresh resets the count.
        /// </summary>
        public static void RecordSheetOpen(Microsoft.Office.Interop.Excel.Worksheet worksheet)
        {
            Pelbedex.TM1.AddIn.Trace("VBA-821: a(Worksheet) Updating sheet \"{0}\"...", worksheet.Name);

            TransferRecord record = FindWorkbookInfo((worksheet.Parent as Microsoft.Office.Interop.Excel.Workbook).Name);

            if (record != null)
            {
                foreach (SheetInfo sheetInfo in record.Items)
                {
                    if (sheetInfo.SheetName.Equals(worksheet.Name))
                    {
                        if ((sheetInfo.ChangeCount == 0))
                        {
                            sheetInfo.LastUser = Environment.GetEnvironmentVariable(Labels.Text08);
                            sheetInfo.LastRefreshed = DateTime.Now;

                            sheetInfo.ChangeCount++;

                            Pelbedex.TM1.AddIn.Debug("VBA-821: a() Sheet \"{0}\" Selection # {1}", worksheet.Name, sheetInfo.ChangeCount);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds and stores a record only for a workbook name not yet registered, so repeated
        /// calls keep the original record. When the option is on, the first sheet is calculated
        /// before the sheets are inspected.
        /// </summary>
        public static void RegisterWorkbook(Microsoft.Office.Interop.Excel.Workbook workbook)
        {
            Pelbedex.TM1.AddIn.Debug("VBA-821: a(Workbook) Storing activities for workbook \"{0}\"...", workbook.Name);

            if (workbooks == null)
            {
                workbooks = new Dictionary<string, TransferRecord>();
            }

            if (!(workbooks.ContainsKey(workbook.Name)))
            {
                TransferRecord record = CreateWorkbookInfo(workbook);

                if (AddInConfig.Instance().IsCalculateOnOpenEnabled())
                {
                    (workbook.Sheets.Item[1] as Microsoft.Office.Interop.Excel.Worksheet)?.Calculate();
                }

                SheetInfo sheetInfo = null;

                foreach (Microsoft.Office.Interop.Excel.Worksheet worksheet in workbook.Worksheets)
                {
                    // Items is created inside the loop, so a workbook without worksheets keeps a
                    // null list, which CountActiveSheets treats as 0.
                    if (record.Items == null)
                    {
                        record.Items = new List<SheetInfo>();
                    }

                    sheetInfo = CreateSheetInfo(record, worksheet, true);
                    record.Items.Add(sheetInfo);
                }

                // Any sheet not of type Labels.Text13, or a pinned version name, flags the record.
                // For example, four sheets with one of that type give OffsetY 3 and IsFlagged
                // true.
                record.OffsetY = CountActiveSheets(record);

                if (record.OffsetY > 0
                    || record.IsPinned)
                {
                    Pelbedex.TM1.AddIn.Debug("Work-1555 a(Workbook), workbook {0} is not a WS because it has {1} linked wookbooks, or it has RTD functions", workbook.Name, record.OffsetY, record.IsPinned);

                    record.IsFlagged = true;
                }

                // Stored under Address, which equals workbook.Name and so matches the ContainsKey
                // check above. The logger is called only once the record can be found.
                workbooks.Add(record.Address, record);

                Pelbedex.TM1.AddIn.Debug("VBA-821: a(Workbook) Activities for sheet \"{0}\" have been successfully stored. # Sheets = {1}", workbook.Name, record.IsFlagged);

                WorkbookLogger.WorkbookOpened(workbook);
            }
        }

        public static TransferRecord GetWorkbookInfo(Microsoft.Office.Interop.Excel.Workbook workbook)
        {
            return FindWorkbookInfo(workbook.Name);
        }

        /// <summary>
        /// Returns null when nothing has been registered yet or the name is unknown. Matching is
        /// exact and case-sensitive.
        /// </summary>
        public static TransferRecord FindWorkbookInfo(string workbookName)
        {
            Pelbedex.TM1.AddIn.Trace("VBA-821: A() Retrieving wrapper for workbook \"{0}\"...", workbookName);

            if (workbooks != null && workbooks.ContainsKey(workbookName))
            {
                Pelbedex.TM1.AddIn.Trace("VBA-821: A() Wrapper for workbook \"{0}\" has been successfully retrieved", workbookName);
                return workbooks[workbookName];
            }

            return null;
        }

        /// <summary>
        /// Only passes the name to WorkbookLogger.LogActivation; the record stays in the
        /// dictionary.
        /// </summary>
        public static void ReleaseWorkbook(String workbookName)
        {
            Pelbedex.TM1.AddIn.Debug("VBA-821: a() Storing activities workbook {0} ...", workbookName);

            WorkbookLogger.LogActivation(workbookName);
        }

        public static void CloseWorkbook(Microsoft.Office.Interop.Excel.Workbook workbook)
        {
            MarkWorkbookClosed(workbook.Name);
        }

        /// <summary>
        /// Stamps Expires and logs the closure but leaves the record registered; an unregistered
        /// name is only written to the debug log. RemoveWorkbookInfo must be called separately to
        /// drop the entry.
        /// </summary>
        public static void MarkWorkbookClosed(String workbookName)
        {
            Pelbedex.TM1.AddIn.Debug("VBA-821: B() Updating Workbook {0} ...", workbookName);

            TransferRecord record = FindWorkbookInfo(workbookName);

            if (record != null)
            {
                record.Expires = System.DateTime.Now;

                Pelbedex.TM1.AddIn.Debug("VBA-821: B() Worksheet Namepace : {0} ...", workbookName);

                WorkbookLogger.LogClosure(workbookName);
            }
            else
            {
                Pelbedex.TM1.AddIn.Debug("VBA-821: B() This is not a Workbook I can track... it has not been saved {0} ...", workbookName);
            }
        }

        /// <summary>
        /// Drops the record if present. A later RegisterWorkbook for the same name then builds a
        /// new record with new GUIDs.
        /// </summary>
        public static void RemoveWorkbookInfo(String workbookName)
        {
            Pelbedex.TM1.AddIn.Debug("VBA-821: b() Removing workbook {0} ...", workbookName);

            if (workbooks != null && workbooks.ContainsKey(workbookName))
            {
                workbooks.Remove(workbookName);

                Pelbedex.TM1.AddIn.Debug("VBA-821: b() Workbook {0} has been removed...", workbookName);
            }
        }
    }
}
