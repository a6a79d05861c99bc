/*
 * Exports an Excel workbook, a set of worksheets or the current selection to a PDF file for an AI
 * tool call, working on the Excel thread through a queued macro. ExportPdf checks the arguments,
 * resolves the sheets and a destination path, then temporarily rewrites each sheet's orientation
 * and fit-to-page settings, exports, and always restores the captured page setups and the
 * workbook's saved flag in a finally block. Page setup changes go through snapshots that are
 * applied with print communication suspended, read back and compared, and applied once more when
 * the read-back differs. The result message lists the scope, the path, the page count when Excel
 * can report it and the page-setup changes per sheet, and the file is then opened unless the
 * caller turns that off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Tools.Excel
{
    /// <summary>
    /// PDF export as an AI tool.
    /// </summary>
    /// <remarks>
    /// Produces a PDF file through Excel's own ExportAsFixedFormat:
    ///   workbook  -> Workbook.ExportAsFixedFormat
    ///   sheets    -> Worksheet.ExportAsFixedFormat (several sheets are selected together)
    ///   selection -> Range.ExportAsFixedFormat
    ///
    /// Page setup is applied only while exporting and restored afterwards. Every change is
    /// verified against the state it should produce and applied a second time when Excel did not
    /// take it; the workbook's saved flag is preserved.
    /// </remarks>
    public static class PdfExportTools
    {
        /// <summary>
        /// Fixed identifier of the tool; the name shown to the assistant comes from the localized
        /// messages in Register.
        /// </summary>
        public const string ToolName = "export_pdf";

        // Standard page widths in PostScript points (1/72 inch).
        private const double A4_WIDTH = 595.3;
        /// <summary>
        /// Letter is the only paper size told apart from A4 when estimating the printable width in
        /// CurrentPageWidth.
        /// </summary>
        private const double LETTER_WIDTH = 612;

        // Guard against a runaway generated file name.
        private const int MAX_UNIQUE_FILE_TRIES = 999;
        /// <summary>
        /// Longest joined sheet-name label allowed into a default file name; DefaultLabel returns
        /// an empty label beyond this.
        /// </summary>
        private const int MAX_LABEL_LENGTH = 60;

        /// <summary>
        /// Adds the tool to the executor with localized name, description and JSON parameter
        /// schema; each call resolves the active workbook and runs the export on the Excel thread.
        /// </summary>
        public static void Register(ExcelToolExecutor exec)
        {
            // RequiresConfirmation is false, so the export runs as soon as the assistant asks;
            // Active() throws when no workbook is open, and RunOnExcelThread turns that into a
            // failed result.
            exec.AddTool(new ToolDefinition
            {
                Name = Localization.Messages.tool_export_pdf_name(),
                Description = Localization.Messages.tool_export_pdf_description(),
                Parameters = JObject.Parse(Localization.Messages.tools_pdf_json()),
                RequiresConfirmation = false,
                Category = Localization.Messages.tool_category_action(),
                HumanLabel = Localization.Messages.tool_export_pdf_label()
            }, call => RunOnExcelThread(() => ExportPdf(
                Active(), call.Arguments)));
        }

        /// <summary>
        /// Export as PDF and open the result with the default application. Must run on the Excel thread.
        /// </summary>
        public static ToolResult ExportPdf(Workbook workbook, JObject args)
        {
            // The default launcher hands the file to the shell, so a failure to open becomes a
            // message instead of an exception.
            return ExportPdf(workbook, args, OpenWithDefaultApp);
        }

        /// <summary>
        /// Export as PDF, opening the result through a caller-supplied launcher.
        /// </summary>
        /// <remarks>
        /// The launcher returns null on success, the failure message otherwise.
        /// </remarks>
        public static ToolResult ExportPdf(Workbook workbook, JObject args, Func<string, string> openFile)
        {
            // The sheets scope is the default.
            string scope = Str(args, Localization.Messages.tool_arg_scope()).ToLowerInvariant();
            // A missing, null or blank scope argument reads as an empty string through Str, so it
            // falls back to the sheets scope.
            if (scope.Length == 0)
            {
                scope = Localization.Messages.tool_scope_sheets();
            }

            // The scope is lower-cased before this test, so any casing of a known scope keyword is
            // accepted.
            if (scope != Localization.Messages.tool_scope_sheets() && scope != Localization.Messages.tool_scope_workbook() && scope != Localization.Messages.tool_scope_selection())
            {
                return ToolResult.Fail(Localization.Messages.tool_export_pdf_bad_scope() + SQ(scope)
                    + Localization.Messages.sentence_end());
            }

            // Keyword returns the first allowed value when the argument is absent and null when
            // the value is not in the list. An omitted orientation therefore means auto, and an
            // unknown one such as "diagonal" fails below.
            string portrait = Keyword(args, Localization.Messages.tool_arg_orientation(),
                Localization.Messages.tool_export_pdf_keyword_auto(), Localization.Messages.tool_export_pdf_keyword_portrait(), Localization.Messages.tool_export_pdf_keyword_landscape());
            string fit = Keyword(args, Localization.Messages.tool_arg_fit(),
                Localization.Messages.tool_export_pdf_keyword_auto(), Localization.Messages.tool_export_pdf_keyword_fit_width(), Localization.Messages.tool_export_pdf_keyword_fit_one(), Localization.Messages.tool_export_pdf_keyword_keep());
            // Both keywords are validated before any COM work, so a bad argument never touches the
            // workbook or its page setup.
            if (portrait == null)
            {
                return ToolResult.Fail(Localization.Messages.tool_export_pdf_bad_orientation());
            }
            if (fit == null)
            {
                return ToolResult.Fail(Localization.Messages.tool_export_pdf_bad_fit());
            }

            // ---- Resolve what to export ----
            List<Worksheet> sheets;
            // Only the selection scope sets this. ApplyPageSetup uses it to measure content width,
            // and the export step uses it as the range to export.
            Range selection = null;
            string label;
            // In workbook scope, the list decides which sheets get page setup changes and a page
            // count. Hidden sheets and sheets without content are left out.
            if (scope == Localization.Messages.tool_scope_workbook())
            {
                sheets = VisibleWorksheets(workbook).Where(HasContent).ToList();
                // A workbook fails as empty only when it has no visible worksheet with content and
                // no visible chart sheet. A chart-only workbook still exports.
                if (sheets.Count == 0 && VisibleChartCount(workbook) == 0)
                {
                    return ToolResult.Fail(Localization.Messages.tool_export_pdf_workbook_empty() + SQ(workbook.Name)
                        + Localization.Messages.tool_export_pdf_empty_suffix());
                }
                // An empty label makes the default file name just the workbook's base name.
                label = string.Empty;
            }
            else if (scope == Localization.Messages.tool_scope_selection())
            {
                // Selection is not a Range when something like a shape or chart is selected, and
                // the cast then yields null.
                selection = workbook.Application.Selection as Range;
                if (selection == null)
                {
                    return ToolResult.Fail(Localization.Messages.tool_export_pdf_no_selection());
                }

                // The selection's own sheet is the only sheet whose page setup is changed for this
                // scope.
                Worksheet owner = selection.Worksheet;
                sheets = new List<Worksheet> { owner };
                label = owner.Name + Localization.Messages.tool_export_pdf_selection_label();
            }
            else
            {
                // ResolveSheets throws for an unknown sheet name or a chart sheet that is active.
                // The exception leaves ExportPdf and becomes a failed result in RunOnExcelThread.
                sheets = ResolveSheets(workbook, args);
                foreach (Worksheet sheet in sheets)
                {
                    // A named sheet that is hidden or very hidden is rejected rather than silently
                    // skipped.
                    if (sheet.Visible != XlSheetVisibility.xlSheetVisible)
                    {
                        return ToolResult.Fail(SQ(sheet.Name) + Localization.Messages.tool_export_pdf_sheet_hidden());
                    }

                    if (!HasContent(sheet))
                    {
                        return ToolResult.Fail(SQ(sheet.Name) + Localization.Messages.tool_export_pdf_empty_suffix());
                    }
                }

                // The sheet names label the file only while their joined text fits
                // MAX_LABEL_LENGTH. For example, "Sales" and "Costs" become a label, while twenty
                // long names give none.
                label = DefaultLabel(sheets.Select(s => s.Name).ToList());
            }

            // ---- Resolve the destination path ----
            string path;
            // The path is chosen before any page setup is changed, so path errors return with the
            // workbook untouched.
            string pathError = ResolveExportPath(workbook, args, label, out path);
            if (pathError != null)
            {
                return ToolResult.Fail(pathError);
            }

            Application app = workbook.Application;
            // Page setup writes mark the workbook as changed. The original flag is remembered so a
            // workbook that was clean can be marked clean again.
            bool savedFlag = workbook.Saved;
            // Snapshots of every sheet whose setup was changed, replayed by RestorePageSetup in
            // the finally block.
            var toRestore = new List<PageSetupSnapshot>();
            var toggles = new List<KeyValuePair<string, string>>();
            // Stays null for the selection scope and whenever Excel cannot report page counts. In
            // those cases the report omits the page note.
            int? expectedPages = null;

            try
            {
                // ---- Apply page setup (user style only), remembering the old state ----
                foreach (Worksheet sheet in sheets)
                {
                    // A failure message from ApplyPageSetup is returned as text, not thrown. It is
                    // shown among the notes and the export continues with that sheet's setup
                    // rolled back.
                    string toggle = ApplyPageSetup(app, sheet, selection, portrait, fit, toRestore);
                    // Sheets with nothing changed return null or empty and are left out. Toggles
                    // therefore only compares the sheets that got a note.
                    if (!string.IsNullOrEmpty(toggle))
                    {
                        toggles.Add(new KeyValuePair<string, string>(sheet.Name, toggle));
                    }
                }

                // ---- How many pages the setup produced ----
                if (scope != Localization.Messages.tool_scope_selection())
                {
                    // Counted after the new page setup is in place, so the number reflects the
                    // export layout. For example, two sheets of 3 and 2 pages plus one chart sheet
                    // give 6.
                    int? sheetPages = PageCount(sheets);
                    // Chart sheets are exported only with the whole workbook, and each is counted
                    // as one page.
                    int chartSheets = (scope == Localization.Messages.tool_scope_workbook()) ? VisibleChartCount(workbook) : 0;
                    expectedPages = (sheetPages == null) ? (int?)null : sheetPages.Value + chartSheets;
                }

                // ---- Export ----
                if (scope == Localization.Messages.tool_scope_workbook())
                {
                    // Workbook export. It is not limited to the filtered sheet list and keeps any
                    // print areas.
                    workbook.ExportAsFixedFormat(XlFixedFormatType.xlTypePDF, path,
                        XlFixedFormatQuality.xlQualityStandard,
                        true, // IncludeDocProperties
                        false, // IgnorePrintAreas - a user-set print area must survive
                        Type.Missing, Type.Missing,
                        false, // OpenAfterPublish - the tool opens the result itself at the end
                        Type.Missing);
                }
                else if (scope == Localization.Messages.tool_scope_selection())
                {
                    // Exporting the Range itself prints just the selected cells, using the owner
                    // sheet's temporarily changed page setup.
                    selection.ExportAsFixedFormat(XlFixedFormatType.xlTypePDF, path,
                        XlFixedFormatQuality.xlQualityStandard, true, false, Type.Missing, Type.Missing,
                        false, Type.Missing);
                }
                else if (sheets.Count == 1)
                {
                    sheets[0].ExportAsFixedFormat(XlFixedFormatType.xlTypePDF, path,
                        XlFixedFormatQuality.xlQualityStandard, true, false, Type.Missing, Type.Missing,
                        false, Type.Missing);
                }
                else
                {
                    // Several sheets go into one PDF by grouping them and exporting the active
                    // sheet.
                    ExportSheetsTogether(workbook, sheets, path);
                }
            }
            catch (Exception ex)
            {
                // The finally block still runs, restoring page setup and the saved flag before
                // this failure result is returned.
                return ToolResult.Fail(FailureMessage(path, ex));
            }
            finally
            {
                // Runs on success and on failure. Every snapshot is tried on its own, and errors
                // are swallowed there so a restore problem never replaces the export's own result.
                RestorePageSetup(app, toRestore);
                if (savedFlag)
                {
                    // The flag is only ever set back to true, never forced to false, so a workbook
                    // that was already dirty stays dirty.
                    workbook.Saved = true;
                }
            }

            // An export call that returns without error but leaves no file is still reported as a
            // failure.
            if (!File.Exists(path))
            {
                return ToolResult.Fail(Localization.Messages.tool_export_pdf_nothing() + path + Localization.Messages.tool_export_pdf_nothing_suffix());
            }

            // ---- Report ----
            string message = Localization.Messages.tool_export_pdf_exported() + ScopeLabel(scope, sheets, workbook) + Localization.Messages.tool_export_pdf_exported_to() + path;

            var notes = new List<string>();
            if (expectedPages != null)
            {
                // One page gets its own singular wording; any other count is the number followed
                // by the pages text.
                notes.Add((expectedPages.Value == 1) ? Localization.Messages.tool_export_pdf_one_page() : expectedPages.Value + Localization.Messages.tool_export_pdf_pages());
            }

            string toggleText = Toggles(toggles);
            if (toggleText.Length > 0)
            {
                notes.Add(toggleText);
            }

            if (notes.Count > 0)
            {
                message += Localization.Messages.bracket_open() + string.Join(Localization.Messages.note_separator(), notes) + Localization.Messages.bracket_close();
            }

            message += Localization.Messages.sentence_end();

            // The file is opened unless the open argument is explicitly false. A missing argument,
            // a null value or null args all lead to opening it.
            if (args == null || args.Value<bool?>(Localization.Messages.tool_arg_open()) != false)
            {
                // The launcher returns null on success; any other text is appended to the message,
                // and the result stays a success.
                string openError = openFile(path);
                message += (openError == null) ? Localization.Messages.tool_export_pdf_open_request() : Localization.Messages.tool_export_pdf_open_failed() + openError;
            }

            return ToolResult.Ok(message);
        }

        // ---------------------------------------------------------------
        // Pure helpers - no COM, unit-tested in isolation.
        // ---------------------------------------------------------------

        /// <summary>
        /// The directory the export defaults to: the workbook's own folder when it has one, else
        /// the Documents folder.
        /// </summary>
        /// <remarks>
        /// Workbook.Path is empty for a file that was never saved, and a saved-but-absent folder
        /// must fall back too.
        /// </remarks>
        public static string DefaultFolder(string workbookFolder)
        {
            // Whitespace, an empty path from a never-saved workbook, or a folder that no longer
            // exists all fall back to Documents.
            if (!string.IsNullOrWhiteSpace(workbookFolder) && Directory.Exists(workbookFolder))
            {
                return workbookFolder;
            }

            // SpecialFolder.Personal is the user's Documents folder.
            return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        /// <summary>The workbook's base name plus an optional label, as a .pdf file name.</summary>
        public static string DefaultFileName(string workbookName, string label)
        {
            // The extension is dropped, so "Budget.xlsx" gives "Budget". A null or empty workbook
            // name falls back to the localized default name.
            string baseName = Path.GetFileNameWithoutExtension(workbookName ?? string.Empty);
            if (baseName.Length == 0)
            {
                baseName = Localization.Messages.tool_export_pdf_default_name();
            }

            // A blank label adds nothing. Otherwise the trimmed label is joined with the separator
            // text, and the whole name is sanitized before the extension is added.
            string name = string.IsNullOrWhiteSpace(label) ? baseName : baseName + Localization.Messages.tool_export_pdf_label_separator() + label.Trim();
            return SanitizeFileName(name) + Localization.Messages.pdf_extension();
        }

        /// <summary>Strips the characters Windows forbids in a file name.</summary>
        public static string SanitizeFileName(string name)
        {
            // Each forbidden character becomes an underscore, and trailing dots are trimmed
            // because Windows drops them from file names. For example, "Q1/Q2." becomes "Q1_Q2".
            char[] invalid = Path.GetInvalidFileNameChars();
            string safe = new string((name ?? string.Empty).Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
            // A name that sanitizes to nothing, such as null or only dots, becomes the default
            // name, so the result is never empty.
            return (safe.Length == 0) ? Localization.Messages.tool_export_pdf_default_name() : safe;
        }

        /// <summary>
        /// Expands <paramref name="requested"/> into a full .pdf path.
        /// </summary>
        /// <remarks>
        /// A bare file name lands in the default folder; a folder - named with a trailing slash or
        /// actually existing - gets the default file name. Anything else is taken literally, with a
        /// .pdf extension appended when missing. Returns null when resolved, or the failure message.
        /// </remarks>
        public static string ResolvePath(string requested, string defaultFolder, string defaultName, out string path)
        {
            // Path stays null on every failure return, so callers must check the returned message
            // before using it.
            path = null;
            // Surrounding whitespace and quotes are removed and %VARIABLES% are expanded before
            // the input is interpreted. For example, "%TEMP%\out" becomes the temp folder path
            // plus \out.
            string input = Environment.ExpandEnvironmentVariables((requested ?? string.Empty).Trim().Trim('"'));

            if (input.Length == 0)
            {
                // An empty request means the default folder and default name. This branch does not
                // check that the folder exists; DefaultFolder has already ensured that.
                path = Path.Combine(defaultFolder, defaultName);
                return null;
            }

            try
            {
                // A trailing separator marks the input as a folder even when that folder does not
                // exist, so it is reported as missing instead of being used as a file name.
                bool looksLikeFolder = input.EndsWith(Localization.Messages.directory_separator(), StringComparison.Ordinal) || input.EndsWith(Localization.Messages.alt_directory_separator(), StringComparison.Ordinal);
                // Relative inputs are taken from the default folder. For example, "reports\q1"
                // becomes the default folder plus reports\q1.
                string resolved = Path.IsPathRooted(input) ? input : Path.Combine(defaultFolder, input);

                // An existing folder gets the default file name. For example, "C:\Out" resolves to
                // C:\Out plus the default .pdf name when that folder exists.
                if (looksLikeFolder || Directory.Exists(resolved))
                {
                    if (!Directory.Exists(resolved))
                    {
                        return Localization.Messages.tool_export_pdf_no_folder() + resolved + Localization.Messages.tool_export_pdf_no_folder_suffix();
                    }

                    path = Path.Combine(resolved, defaultName);
                    return null;
                }

                string fileName = Path.GetFileName(resolved);
                // Path.GetFileName returns everything after the last separator, so characters such
                // as ':' or '?' there are reported as an invalid name.
                if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    return SQ(fileName) + Localization.Messages.tool_export_pdf_invalid_name();
                }

                // The extension test ignores case, so "Report.PDF" is kept as it is, while
                // "Report" becomes "Report.pdf".
                if (!fileName.EndsWith(Localization.Messages.pdf_extension(), StringComparison.OrdinalIgnoreCase))
                {
                    resolved += Localization.Messages.pdf_extension();
                }

                string folder = Path.GetDirectoryName(resolved);
                // The target folder must already exist; nothing is created, and the message names
                // the input when no folder part can be found.
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                {
                    return Localization.Messages.tool_export_pdf_no_folder() + (string.IsNullOrEmpty(folder) ? input : folder) + Localization.Messages.tool_export_pdf_no_folder_suffix();
                }

                // The path is returned in full form so later existence checks, export and launch
                // all use the same absolute path.
                path = Path.GetFullPath(resolved);
                return null;
            }
            catch (Exception ex)
            {
                // Path APIs throw on malformed input such as illegal path characters. The
                // exception text is returned as the failure message rather than thrown.
                return SQ(input) + Localization.Messages.tool_export_pdf_cannot_use() + ex.Message;
            }
        }

        /// <summary>
        /// <paramref name="path"/> when it is free, otherwise the first numbered variant, counting
        /// from 2, that is.
        /// </summary>
        public static string UniquePath(string path, Func<string, bool> exists)
        {
            // The exists callback is passed in, so this stays free of file-system calls and can be
            // tested with a fake.
            if (!exists(path))
            {
                return path;
            }

            string dir = Path.GetDirectoryName(path) ?? string.Empty;
            string baseName = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            // Candidates run from 2 to 999. For "Report.pdf", the first free name is Report, the
            // bracket texts around 2, then .pdf, and then 3 and so on.
            for (int n = 2; n <= MAX_UNIQUE_FILE_TRIES; n++)
            {
                string candidate = Path.Combine(dir, baseName + Localization.Messages.bracket_open() + n + Localization.Messages.bracket_close() + ext);
                if (!exists(candidate))
                {
                    return candidate;
                }
            }

            // When every numbered variant is taken, this throws. Called from ResolveExportPath, it
            // ends up as a failed tool result in RunOnExcelThread.
            throw new InvalidOperationException(Localization.Messages.tool_export_pdf_no_free_name() + SQ(baseName + ext) + Localization.Messages.tool_export_pdf_no_free_name_mid() + dir + Localization.Messages.tool_export_pdf_no_free_name_suffix());
        }

        /// <summary>The file-name label for a sheet export: the joined sheet names when short enough, else empty.</summary>
        public static string DefaultLabel(IList<string> sheetNames)
        {
            if (sheetNames == null || sheetNames.Count == 0)
            {
                return string.Empty;
            }

            string joined = string.Join(Localization.Messages.list_separator(), sheetNames);
            // The length test covers the joined text including separators, so many short names can
            // still exceed 60 characters and give no label.
            return (joined.Length <= MAX_LABEL_LENGTH) ? joined : string.Empty;
        }

        /// <summary>Whether the content is wider than the printable width and needs landscape.</summary>
        public static bool NeedsLandscape(double contentWidth, double pageWidth, double leftMargin, double rightMargin)
        {
            // Compares in points. For example, an A4 page of 595.3 with 50-point margins leaves
            // 495.3, so a 600-point-wide used range needs landscape.
            return contentWidth > pageWidth - leftMargin - rightMargin;
        }

        // ---------------------------------------------------------------

        /// <summary>
        /// Resolves the final destination path.
        /// </summary>
        /// <remarks>
        /// Without overwrite an existing file gets a numbered variant; with overwrite a file that is
        /// held open elsewhere is reported up front. Returns the failure message, or null.
        /// </remarks>
        private static string ResolveExportPath(Workbook workbook, JObject args, string label, out string path)
        {
            // Combines the argument, the workbook's folder and a name built from the workbook name
            // and the label. A never-saved workbook therefore defaults to Documents.
            string error = ResolvePath(Str(args, Localization.Messages.tool_arg_path()), DefaultFolder(workbook.Path),
                DefaultFileName(workbook.Name, label), out path);
            if (error != null)
            {
                return error;
            }

            // Overwrite must be explicitly true; anything else, including absent args, takes the
            // numbered-name path below.
            if (args != null && args.Value<bool?>(Localization.Messages.tool_arg_overwrite()) == true)
            {
                // A file that another process holds open would make the export fail, so it is
                // reported before any page setup is changed.
                if (File.Exists(path) && FileLocked(path))
                {
                    return path + Localization.Messages.tool_export_pdf_locked_overwrite();
                }
            }
            else
            {
                // Without overwrite an existing file is never replaced: the first free numbered
                // name is used instead.
                path = UniquePath(path, File.Exists);
            }

            return null;
        }

        /// <summary>
        /// Sets one sheet's page setup from the user's choice and reports what changed.
        /// </summary>
        /// <remarks>
        /// Returns the user-visible toggles, a note that the sheet's own setup was kept, the failure
        /// message when the setup could not be applied, or null when nothing changed. "auto" keeps
        /// the sheet's own settings when it has any: a print area, a custom scale or a landscape
        /// orientation is treated as deliberate page setup and left exactly as it is.
        /// </remarks>
        private static string ApplyPageSetup(Application app, Worksheet sheet, Range selection,
            string portrait, string fit, List<PageSetupSnapshot> toRestore)
        {
            // Whether the sheet already has its own settings decides what auto means for both
            // orientation and fit.
            PageSetup setup = sheet.PageSetup;
            bool deliberate = HasOwnPageSetup(setup);

            string orientation = portrait;
            string fitTo = fit;
            if (portrait == Localization.Messages.tool_export_pdf_keyword_auto())
            {
                if (deliberate)
                {
                    orientation = Localization.Messages.tool_export_pdf_keyword_keep();
                }
                else
                {
                    // Measures the selection in the selection scope and the sheet's used range
                    // otherwise, compared against the printable width of the current paper size.
                    double contentWidth = Convert.ToDouble((selection ?? sheet.UsedRange).Width);
                    orientation = NeedsLandscape(contentWidth, CurrentPageWidth(setup),
                        setup.LeftMargin, setup.RightMargin)
                        ? Localization.Messages.tool_export_pdf_keyword_landscape()
                        : Localization.Messages.tool_export_pdf_keyword_portrait();
                }
            }

            if (fit == Localization.Messages.tool_export_pdf_keyword_auto())
            {
                // Auto fit scales to one page wide unless the sheet has its own settings; in that
                // case the current scaling is kept.
                fitTo = deliberate ? Localization.Messages.tool_export_pdf_keyword_keep() : Localization.Messages.tool_export_pdf_keyword_fit_width();
            }

            if (orientation == Localization.Messages.tool_export_pdf_keyword_keep() && fitTo == Localization.Messages.tool_export_pdf_keyword_keep())
            {
                // When both values ended up as keep, nothing is written. The kept-own-setup note
                // is returned only when an auto choice deferred to the sheet's own settings.
                if (!deliberate || (portrait != Localization.Messages.tool_export_pdf_keyword_auto() && fit != Localization.Messages.tool_export_pdf_keyword_auto()))
                {
                    return null;
                }

                return Localization.Messages.tool_export_pdf_kept_own_setup();
            }

            // Two separate snapshots: original stays untouched for the rollback, and desired is
            // edited below.
            var original = PageSetupSnapshot.Capture(setup);
            // Fields not set below keep their current values, so orientation-only or fit-only
            // changes leave the other settings as they were.
            var desired = PageSetupSnapshot.Capture(setup);

            if (orientation == Localization.Messages.tool_export_pdf_keyword_portrait())
            {
                desired.Orientation = XlPageOrientation.xlPortrait;
            }
            else if (orientation == Localization.Messages.tool_export_pdf_keyword_landscape())
            {
                desired.Orientation = XlPageOrientation.xlLandscape;
            }

            if (fitTo == Localization.Messages.tool_export_pdf_keyword_fit_width() || fitTo == Localization.Messages.tool_export_pdf_keyword_fit_one())
            {
                // Zoom false switches Excel to fit-to-pages scaling. FitToPagesTall false leaves
                // the height unlimited, which fits the width only; a value of 1 forces a single
                // page.
                desired.Zoom = false;
                desired.FitToPagesWide = 1;
                desired.FitToPagesTall = (fitTo == Localization.Messages.tool_export_pdf_keyword_fit_one()) ? (object)1 : (object)false;
            }

            // The original is queued before applying, so the caller's finally block can restore
            // even a partly applied setup.
            toRestore.Add(original);
            try
            {
                RestoreWithVerification(app, desired);
            }
            catch (Exception ex)
            {
                // Whatever could not be applied is restored, not reported as applied.
                try
                {
                    // On a failed apply the sheet is rolled back at once and dropped from the
                    // restore list so it is not restored twice; if this rollback fails too, the
                    // entry stays for the finally block.
                    RestoreWithVerification(app, original);
                    toRestore.Remove(original);
                }
                catch
                {
                    // Restoring of last resort lives in the caller's finally block.
                }

                // Returned as a note rather than thrown, so the other sheets and the export still
                // go ahead.
                return Localization.Messages.tool_export_pdf_could_not_apply() + ex.Message;
            }

            var changed = new List<string>();
            if (orientation == Localization.Messages.tool_export_pdf_keyword_landscape() || orientation == Localization.Messages.tool_export_pdf_keyword_portrait())
            {
                // Only explicit orientation values are listed, so kept orientation adds no note.
                changed.Add(orientation);
            }

            if (fitTo == Localization.Messages.tool_export_pdf_keyword_fit_width())
            {
                changed.Add(Localization.Messages.tool_export_pdf_all_columns());
            }
            else if (fitTo == Localization.Messages.tool_export_pdf_keyword_fit_one())
            {
                changed.Add(Localization.Messages.tool_export_pdf_fit_one());
            }

            // An empty list gives an empty string, which the caller skips just like null.
            return string.Join(Localization.Messages.list_separator(), changed);
        }

        /// <summary>
        /// Tries every snapshot even when an earlier one throws, so one failing sheet does not
        /// leave the others changed.
        /// </summary>
        private static void RestorePageSetup(Application app, List<PageSetupSnapshot> states)
        {
            foreach (PageSetupSnapshot state in states)
            {
                try
                {
                    RestoreWithVerification(app, state);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Applies a page setup with print communication suspended and verifies the result; when
        /// Excel did not take it, applies it once more with print communication on.
        /// </summary>
        private static void RestoreWithVerification(Application app, PageSetupSnapshot state)
        {
            // Null means print communication could not be read or switched off; the setup is then
            // written with it in its current state.
            bool? printCommunication = SuspendPrintCommunication(app);
            bool resumed;
            try
            {
                Restore(state);
            }
            finally
            {
                // Print communication is switched back on in a finally block, so even a failed
                // write does not leave the application with it suspended.
                resumed = ResumePrintCommunication(app, printCommunication);
            }

            // The read-back snapshot is compared only when print communication came back
            // successfully; otherwise the second attempt below always runs.
            if (resumed && SameState(PageSetupSnapshot.Capture(state.PageSetup), state))
            {
                return;
            }

            // The second attempt writes with print communication restored and then checks again; a
            // remaining mismatch throws, which ApplyPageSetup and RestorePageSetup handle.
            ResumePrintCommunication(app, printCommunication);
            Restore(state);
            if (!SameState(PageSetupSnapshot.Capture(state.PageSetup), state))
            {
                throw new InvalidOperationException(Localization.Messages.tool_export_pdf_not_applied());
            }
        }

        /// <summary>
        /// Writes orientation first, then scaling. The order of the zoom and fit writes depends on
        /// which scaling mode the snapshot holds.
        /// </summary>
        private static void Restore(PageSetupSnapshot state)
        {
            PageSetup setup = state.PageSetup;
            setup.Orientation = state.Orientation;
            // For fit-to-pages, zoom is switched off before the page counts are written.
            if (state.IsZoomDisabled)
            {
                setup.Zoom = false;
                setup.FitToPagesWide = state.FitToPagesWide;
                setup.FitToPagesTall = state.FitToPagesTall;
                return;
            }

            // For numeric zoom, the fit values are written first and Zoom last, so the numeric
            // zoom is the final scaling write.
            setup.FitToPagesWide = state.FitToPagesWide;
            setup.FitToPagesTall = state.FitToPagesTall;
            setup.Zoom = state.Zoom;
        }

        private static bool SameState(PageSetupSnapshot actual, PageSetupSnapshot expected)
        {
            // Orientation and scaling mode must match before any values are compared.
            if (actual.Orientation != expected.Orientation || actual.IsZoomDisabled != expected.IsZoomDisabled)
            {
                return false;
            }

            // In numeric zoom mode only the zoom percentage matters; stored fit values are not
            // compared.
            if (!expected.IsZoomDisabled)
            {
                return Same(actual.Zoom, expected.Zoom);
            }

            // In fit mode both page limits must match, and a false height limit matches only
            // false.
            return Same(actual.FitToPagesWide, expected.FitToPagesWide) && Same(actual.FitToPagesTall, expected.FitToPagesTall);
        }

        private static bool Same(object a, object b)
        {
            // Booleans and nulls are compared as they are, so false never equals 0; numbers are
            // compared as doubles, so an int 1 equals a double 1.0.
            if (a is bool || b is bool || a == null || b == null)
            {
                return Equals(a, b);
            }

            return Convert.ToDouble(a) == Convert.ToDouble(b);
        }

        /// <summary>
        /// Treats a sheet as deliberately set up when it has a print area, any fit-to-pages
        /// scaling, a zoom other than 100, or landscape orientation.
        /// </summary>
        private static bool HasOwnPageSetup(PageSetup ps)
        {
            if (!string.IsNullOrEmpty(ps.PrintArea))
            {
                return true;
            }

            object zoom = ps.Zoom;
            // Zoom reads back as a bool (false) when fit-to-pages scaling is on.
            if (zoom is bool)
            {
                return true;
            }

            if (zoom != null && Convert.ToInt32(zoom) != 100)
            {
                return true;
            }

            return ps.Orientation == XlPageOrientation.xlLandscape;
        }

        private static double CurrentPageWidth(PageSetup ps)
        {
            try
            {
                // Any paper size other than Letter, and any failure to read it, is treated as A4
                // width.
                return (ps.PaperSize == XlPaperSize.xlPaperLetter) ? LETTER_WIDTH : A4_WIDTH;
            }
            catch
            {
                return A4_WIDTH;
            }
        }

        /// <summary>
        /// Returns the previous value so it can be put back exactly; null when the property is
        /// unavailable or cannot be set.
        /// </summary>
        private static bool? SuspendPrintCommunication(Application app)
        {
            try
            {
                bool old = app.PrintCommunication;
                app.PrintCommunication = false;
                return old;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true when there was nothing to resume. False only when writing the old value
        /// back throws.
        /// </summary>
        private static bool ResumePrintCommunication(Application app, bool? printCommunication)
        {
            if (printCommunication == null)
            {
                return true;
            }

            try
            {
                app.PrintCommunication = printCommunication.Value;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sums the pages Excel reports for each sheet. Any COM failure makes the whole count null
        /// rather than a partial number.
        /// </summary>
        private static int? PageCount(List<Worksheet> sheets)
        {
            try
            {
                int pages = 0;
                foreach (Worksheet sheet in sheets)
                {
                    pages += sheet.PageSetup.Pages.Count;
                }

                return pages;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Several sheets, one PDF: select every target sheet and export the active sheet, then
        /// reselect the sheet that was active before.
        /// </summary>
        private static void ExportSheetsTogether(Workbook workbook, List<Worksheet> sheets, string path)
        {
            // The active sheet may be a chart sheet, so it is kept as an object and restored by
            // type afterwards.
            object origin = workbook.ActiveSheet;
            // An array of names as the index returns a Sheets collection covering all of them.
            object[] names = sheets.Select(s => (object)s.Name).ToArray();
            try
            {
                ((Sheets)workbook.Worksheets[names]).Select(true);
                ((Worksheet)workbook.ActiveSheet).ExportAsFixedFormat(XlFixedFormatType.xlTypePDF, path,
                    XlFixedFormatQuality.xlQualityStandard, true, false, Type.Missing, Type.Missing,
                    false, Type.Missing);
            }
            finally
            {
                // Reselecting the original sheet in the finally block ends the grouping even when
                // the export throws.
                ReleaseSheetTabs(origin);
            }
        }

        /// <summary>Best effort, never throws.</summary>
        private static void ReleaseSheetTabs(object origin)
        {
            try
            {
                // Select(true) on the earlier active sheet makes it the only selected sheet again.
                Worksheet sheet = origin as Worksheet;
                if (sheet != null)
                {
                    sheet.Select(true);
                    return;
                }

                Chart chart = origin as Chart;
                if (chart != null)
                {
                    // The earlier active sheet was a chart sheet, so it is reselected through the
                    // Chart type.
                    chart.Select(true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reports a destination that is held open elsewhere as such, any other failure with the
        /// path and the exception message.
        /// </summary>
        private static string FailureMessage(string path, Exception ex)
        {
            // The file is only tested for a lock when it exists; a missing file always gets the
            // generic message with the exception text.
            if (File.Exists(path) && FileLocked(path))
            {
                return path + Localization.Messages.tool_export_pdf_failure_open_elsewhere();
            }

            return Localization.Messages.tool_export_pdf_failure() + path + Localization.Messages.tool_export_pdf_failure_separator() + ex.Message;
        }

        // A destination that a Windows client holds open cannot be replaced.

        private static bool FileLocked(string path)
        {
            try
            {
                // Opening with FileShare.None fails when any other process has the file open,
                // which is reported as locked.
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return false;
                }
            }
            catch (IOException)
            {
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                // An access-denied error, such as a read-only file or missing rights, is also
                // reported as locked, because the export could not replace that file either.
                return true;
            }
        }

        /// <summary>
        /// Shows a finished file to the user through the operating system. Returns null on success,
        /// the failure message otherwise.
        /// </summary>
        private static string OpenWithDefaultApp(string path)
        {
            try
            {
                // UseShellExecute opens the PDF with the application registered for the extension.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>The user's sheet names, or the active sheet when none are given.</summary>
        private static List<Worksheet> ResolveSheets(Workbook workbook, JObject args)
        {
            var arr = (args != null) ? args[Localization.Messages.tool_arg_sheets()] as JArray : null;
            // Null or blank entries are dropped after trimming, so an array holding only empty
            // strings behaves like no sheet list.
            var names = (arr == null) ? new List<string>() : arr.Select(t => ((t == null) ? string.Empty : t.ToString()).Trim()).Where(n => n.Length > 0).ToList();

            if (names.Count == 0)
            {
                // With no names given, the active sheet is used; a chart sheet fails the cast and
                // is rejected.
                var active = workbook.ActiveSheet as Worksheet;
                if (active == null)
                {
                    throw new InvalidOperationException(Localization.Messages.tool_export_pdf_chart_selected());
                }

                return new List<Worksheet> { active };
            }

            var resolved = new List<Worksheet>();
            foreach (string name in names)
            {
                Worksheet sheet = SheetNamed(workbook, name);
                if (sheet == null)
                {
                    // The error lists the visible worksheets so the assistant can retry with a
                    // valid name.
                    throw new InvalidOperationException(Localization.Messages.tool_export_pdf_unknown_sheet() + SQ(name) + Localization.Messages.tool_export_pdf_available_sheets()
                        + string.Join(Localization.Messages.list_separator(), VisibleWorksheets(workbook).Select(s => SQ(s.Name))) + Localization.Messages.sentence_end());
                }

                // The same sheet named twice (or in two cases) must appear once in the PDF.
                if (!resolved.Any(s => s.Name == sheet.Name))
                {
                    // SheetNamed returns the sheet's own name, so "Data" and "DATA" resolve to one
                    // object, and comparing exact names removes the duplicate.
                    resolved.Add(sheet);
                }
            }

            return resolved;
        }

        private static Worksheet SheetNamed(Workbook workbook, string name)
        {
            foreach (Worksheet sheet in workbook.Worksheets)
            {
                // Sheet names are matched ignoring case, and the first match in tab order wins.
                if (string.Equals(sheet.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return sheet;
                }
            }

            return null;
        }

        /// <summary>
        /// Chart sheets are not in Worksheets, so only grid sheets are yielded, and only those
        /// fully visible.
        /// </summary>
        private static IEnumerable<Worksheet> VisibleWorksheets(Workbook workbook)
        {
            foreach (Worksheet sheet in workbook.Worksheets)
            {
                if (sheet.Visible == XlSheetVisibility.xlSheetVisible)
                {
                    yield return sheet;
                }
            }
        }

        /// <summary>
        /// Counted separately because chart sheets have no worksheet page setup but still add pages
        /// to a workbook export.
        /// </summary>
        private static int VisibleChartCount(Workbook workbook)
        {
            int count = 0;
            foreach (Chart chart in workbook.Charts)
            {
                if (chart.Visible == XlSheetVisibility.xlSheetVisible)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>Empty = nothing printable. A sheet with shapes (charts included) counts as content.</summary>
        private static bool HasContent(Worksheet sheet)
        {
            // Any shape, including an embedded chart, counts as content even on a sheet with no
            // cell values.
            if (sheet.Shapes.Count > 0)
            {
                return true;
            }

            // CountA counts non-blank cells in the used range, so a sheet with only formatting
            // counts as empty.
            return Convert.ToDouble(sheet.Application.WorksheetFunction.CountA(sheet.UsedRange)) > 0;
        }

        /// <summary>The page-setup notes, or empty when nothing was changed.</summary>
        private static string Toggles(List<KeyValuePair<string, string>> toggles)
        {
            if (toggles.Count == 0)
            {
                return string.Empty;
            }

            // When every changed sheet got the same note, it is shown once without sheet names;
            // otherwise each note is prefixed with its quoted sheet name.
            if (toggles.Select(t => t.Value).Distinct().Count() == 1)
            {
                return toggles[0].Value;
            }

            return string.Join(Localization.Messages.note_separator(), toggles.Select(t => SQ(t.Key) + Localization.Messages.pair_separator() + t.Value));
        }

        private static string ScopeLabel(string scope, List<Worksheet> sheets, Workbook workbook)
        {
            if (scope == Localization.Messages.tool_scope_workbook())
            {
                return SQ(workbook.Name);
            }

            if (scope == Localization.Messages.tool_scope_selection())
            {
                // The selection is reported by its owner sheet, the only entry in the list for
                // that scope.
                return Localization.Messages.tool_export_pdf_sheet_prefix() + SQ(sheets[0].Name);
            }

            return string.Join(Localization.Messages.list_separator(), sheets.Select(s => SQ(s.Name)));
        }

        private static Workbook Active()
        {
            // Reads whatever workbook is active when the queued macro runs, not when the tool call
            // was made.
            Workbook workbook = ExcelToolExecutor.GetExcelApplication().ActiveWorkbook;
            if (workbook == null)
            {
                throw new InvalidOperationException(Localization.Messages.tool_export_pdf_no_workbook());
            }

            return workbook;
        }

        // ---------------------------------------------------------------
        // Defensive JSON readers - never fail because an optional field is absent.
        // ---------------------------------------------------------------

        private static string Keyword(JObject obj, string prop, params string[] allowed)
        {
            string value = Str(obj, prop).ToLowerInvariant();
            // The first allowed value is the default for a missing argument. A value outside the
            // list gives null, and the caller turns that into a failure.
            return (value.Length == 0) ? allowed[0] : (allowed.Contains(value) ? value : null);
        }

        private static string Str(JObject obj, string prop)
        {
            JToken token = (obj == null) ? null : obj[prop];
            // Missing and explicit JSON null both become an empty string, and other tokens are
            // read as their trimmed text.
            return (token == null || token.Type == JTokenType.Null) ? string.Empty : token.ToString().Trim();
        }

        private static string SQ(string name)
        {
            return Localization.Messages.quote() + name + Localization.Messages.quote();
        }

        /// <summary>Runs the work as an Excel macro and hands its result back as a task.</summary>
        private static Task<ToolResult> RunOnExcelThread(Func<ToolResult> work)
        {
            // The task completes only when Excel runs the queued macro. Its result is always a
            // ToolResult, never a faulted task.
            var box = new TaskCompletionSource<ToolResult>();
            // QueueAsMacro runs the work on Excel's main thread at a point where it can take
            // object-model calls, which the COM-based export requires.
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try
                {
                    box.SetResult(work());
                }
                catch (Exception ex)
                {
                    // Every exception from the work, such as unknown sheets or no free file name,
                    // becomes a failed result with the error prefix.
                    box.SetResult(ToolResult.Fail(Localization.Messages.tool_excel_error() + ex.Message));
                }
            });
            return box.Task;
        }

        /// <summary>
        /// Records one sheet's orientation and scaling together with the live PageSetup it came
        /// from, so Restore writes back to the same sheet.
        /// </summary>
        private class PageSetupSnapshot
        {
            public PageSetup PageSetup;
            public XlPageOrientation Orientation;
            /// <summary>
            /// Either a zoom percentage or false when fit-to-pages scaling is active;
            /// IsZoomDisabled tells the two apart.
            /// </summary>
            public object Zoom;
            public object FitToPagesWide;
            /// <summary>
            /// Holds a page count or false when the height is unlimited, which is why it is kept as
            /// an object.
            /// </summary>
            public object FitToPagesTall;

            public bool IsZoomDisabled
            {
                get { return Zoom is bool; }
            }

            /// <summary>
            /// Reads the values once when called. A later Capture of the same PageSetup gives the
            /// current state for comparison in SameState.
            /// </summary>
            public static PageSetupSnapshot Capture(PageSetup ps)
            {
                return new PageSetupSnapshot
                {
                    PageSetup = ps,
                    Orientation = ps.Orientation,
                    Zoom = ps.Zoom,
                    FitToPagesWide = ps.FitToPagesWide,
                    FitToPagesTall = ps.FitToPagesTall
                };
            }
        }
    }
}
