/*
 * Adds a repeated report section below an existing one on the active sheet, as an assistant tool
 * that needs confirmation. The handler first validates the rows-to-skip argument. Execute then
 * checks the active form and calls WriteSection with Excel events turned off. WriteSection finds
 * the form's data range and optional column range, and refuses when the target rows hold anything.
 * It then writes a new view formula beside the existing view cell, copies the section rows,
 * rewrites their formulas against the new view cell and rows, and adds named ranges under a newly
 * generated id. Every written object is recorded in a SectionContext so a failure can clear cells
 * and delete names before returning an error.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Pelbedex.TM1;
using Pelbedex.TM1.ActiveFormV2;
using Pelbedex.TM1.AI.Tools;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using Action = System.Action;
using Range = Microsoft.Office.Interop.Excel.Range;
using Messages = Localization.Messages;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    /// <summary>
    /// Holds no per-call state of its own. Everything one call writes travels in a SectionContext,
    /// and the only shared field that changes between calls is the random generator used for new
    /// ids.
    /// </summary>
    public static class AfAddSectionTool
    {
        public const string ToolName = "slice_af_add_section";
        public const int DefaultRowsToSkip = 1;
        public const int MaxRowsToSkip = 100;

        /// <summary>
        /// One instance is reused across calls. In .NET Framework, separate Random instances
        /// created close together can share a time-based seed and draw the same values.
        /// </summary>
        private static readonly Random GeneratedNamePostfixRandom = new Random();
        /// <summary>
        /// Matches a row= clause with its value. The value is either quoted with the same quote on
        /// both sides (group 2 captures the quote and the backreference closes it) or unquoted up
        /// to the next comma or closing parenthesis. Group 1 is the whole value.
        /// </summary>
        private static readonly Regex RowClauseRegex = new Regex(
            @"row\s*=\s*(([""']).*?\2|[^,\)]+)",
            RegexOptions.IgnoreCase);
        /// <summary>
        /// Splits a row= clause into three groups: the prefix with an optional opening quote (group
        /// 1), the text up to the next quote (group 2) and an optional closing quote (group 3).
        /// </summary>
        private static readonly Regex EqualsRowClauseRegex = new Regex(
            @"(row\s*=\s*[""']?)([^""']+)([""']?)",
            RegexOptions.IgnoreCase);
        /// <summary>
        /// Applied to group 1 of a clause match. Group 1 here is the trimmed text before the first
        /// '=', and group 2 is an optional '=' part with what follows. The pattern is anchored to
        /// the end of the text.
        /// </summary>
        private static readonly Regex RowParameterRegex = new Regex(
            @"\s*([^=]+?)\s*(=\s*(?:"""".+?|[^,]+))?\s*$");

        /// <summary>
        /// Named-range prefixes. The form id is appended, so a form with id 7 owns TM1RPTDATARNG7
        /// and, when it has one, TM1RPTCOLUMNRNG7.
        /// </summary>
        private const string DataRangeName = "TM1RPTDATARNG";
        private const string ColumnRangeName = "TM1RPTCOLUMNRNG";
        /// <summary>
        /// New ids are drawn from 0 to 9999. After 1000 draws that all hit used ids, naming gives
        /// up with an error.
        /// </summary>
        private const int GeneratedNamePostfixMaximum = 10000;
        private const int MaxNamePostfixGenerationAttempts = 1000;

        /// <summary>
        /// Records what WriteSection has put on the sheet so FinalizeWriteSection can undo it: the
        /// new view formula cell, the destination rows, the repeated header rows and every name
        /// added.
        /// </summary>
        private sealed class SectionContext
        {
            public Range FormulaCell;
            public Range NewRows;
            public Range OffsetRow;
            public readonly List<Name> CreatedNames = new List<Name>();
        }

        /// <summary>
        /// Loads the parameter schema from localized JSON and flags the tool as requiring
        /// confirmation. The handler receives only the call's arguments.
        /// </summary>
        public static void Register(SliceToolExecutor exec)
        {
            var parametersSchema = JObject.Parse(Messages.ai_tools_slice_af_add_section_json());
            exec.RegisterTool(
                new ToolDefinition
                {
                    Name = ToolName,
                    Description = Messages.ai_tools_af_add_section_description(),
                    Parameters = parametersSchema,
                    RequiresConfirmation = true,
                    Category = Messages.ai_tools_tool_category_advanced_format(),
                    HumanLabel = Messages.slice_af_add_section_label()
                },
                call => HandleAsync(call.Arguments));
        }

        /// <summary>
        /// Validates arguments before touching Excel, so a bad rows-to-skip value fails without any
        /// sheet access. Execute then runs through AfColumnHelper.OnMacro, and any exception
        /// escaping it becomes a failure result carrying the exception message.
        /// </summary>
        private static async Task<ToolResult> HandleAsync(JObject arguments)
        {
            int rowsToSkip;
            var argumentError = ReadRowsToSkip(arguments, out rowsToSkip);
            if (argumentError != null)
            {
                return ToolResult.Fail(argumentError);
            }

            try
            {
                return await AfColumnHelper.OnMacro(() => Execute(rowsToSkip));
            }
            catch (Exception e)
            {
                return ToolResult.Fail(Messages.slice_af_add_section_execution_failed() + e.Message + ".");
            }
        }

        /// <summary>
        /// Fails without writing when there is no active form, no view cell or no worksheet. It
        /// also fails when the form already has ordered columns, because only row-only forms are
        /// handled. On success it selects a cell in the new data row and rebuilds the sheet.
        /// </summary>
        private static ToolResult Execute(int rowsToSkip)
        {
            Application app = (Application)ExcelDna.Integration.ExcelDnaUtil.Application;
            AddIn.PrepareSelectionContext();

            ActiveForm active = AddIn.GetActiveForm();
            Worksheet sheet = app.ActiveSheet as Worksheet;
            if (active == null || active.TM1RptView == null || active.TM1RptView.Cell == null || sheet == null)
            {
                return ToolResult.Fail(Messages.slice_af_add_section_requires_active_view());
            }

            if (active.TM1RptColumnsOrdered != null && active.TM1RptColumnsOrdered.Count > 0)
            {
                return ToolResult.Fail(Messages.slice_af_add_section_requires_rows_only()
                    + active.ID + Messages.slice_af_add_section_columns_section_exists());
            }

            // Chosen from the selection before anything is written. It is used only to pick the
            // cell selected after the section is added.
            int columnToProcess = ResolveColumnToProcess(app, GetColumnCount(sheet));
            // Events stay off for the whole write and are switched back on in the finally block,
            // whether WriteSection returns or throws.
            Helper.DisableExcelEvents(app);

            string error;
            int newDataRow;
            try
            {
                error = WriteSection(
                    app,
                    sheet,
                    active.ID,
                    active.TM1RptView.Cell.Row,
                    active.TM1RptView.Cell.Column,
                    rowsToSkip,
                    out newDataRow);
            }
            finally
            {
                Helper.EnableExcelEvents(app);
            }

            if (error != null)
            {
                return ToolResult.Fail(error);
            }

            // ReleaseRange swallows selection failures, so the rebuild and the success result
            // still follow.
            ReleaseRange(sheet.Cells[newDataRow, columnToProcess]);
            Commands.RebuildSheet();
            // The singular phrase is used only when exactly one row was skipped; 0 or more than
            // one use the phrasing that includes the number.
            return ToolResult.Ok(Messages.slice_af_add_section_done_row_prefix()
                + newDataRow
                + (rowsToSkip == 1
                    ? Messages.slice_af_add_section_done_row_skip_one()
                    : Messages.slice_af_add_section_done_row_skip_start() + rowsToSkip + Messages.slice_af_add_section_done_row_skip_end())
                + Messages.slice_af_add_section_done_row_suffix());
        }

        /// <summary>
        /// Returns null on success with newDataRow set to the new section's data row, or an error
        /// message with newDataRow left at 0. The checks that can fail without writing come first.
        /// After them, every write is tracked and any exception rolls back. Example: a data range
        /// at rows 10-14 with rowsToSkip 1 starts the new section at 10 + 5 + 1 = 16.
        /// </summary>
        public static string WriteSection(
            Application app,
            Worksheet sheet,
            string activeFormId,
            int viewRow,
            int viewColumn,
            int rowsToSkip,
            out int newDataRow)
        {
            newDataRow = 0;

            Range existingDataRange = FindRange(sheet, DataRangeName + activeFormId);
            if (existingDataRange == null)
            {
                return Messages.slice_af_add_section_requires_table_header();
            }

            Range existingColumnRange = FindRange(sheet, ColumnRangeName + activeFormId);
            int sectionSize = existingDataRange.Rows.Count;
            int newSectionStart = existingDataRange.Row + sectionSize + rowsToSkip;
            // When the form has a column range, its height decides how many rows are copied;
            // otherwise only the single first data row is copied.
            int rowsToCopy = existingColumnRange == null ? 1 : existingColumnRange.Rows.Count;
            int columnCount = GetColumnCount(sheet);

            // The whole destination block must be empty: rows newSectionStart to newSectionStart +
            // rowsToCopy - 1 across every used column. A single non-blank cell stops the call
            // before anything is written.
            Range newSectionDestination = GetRange(sheet, newSectionStart, rowsToCopy, columnCount);
            if (GetFilledCellCount(app, newSectionDestination) > 0)
            {
                return Messages.slice_af_add_section_destination_has_data_prefix()
                    + FormatRows(newSectionStart, rowsToCopy)
                    + Messages.slice_af_add_section_destination_has_data_middle()
                    + (rowsToCopy == 1 ? Messages.slice_af_add_section_destination_row_singular() : Messages.slice_af_add_section_destination_row_plural())
                    + Messages.slice_af_add_section_destination_has_data_before_blank()
                    + (rowsToCopy == 1 ? Messages.slice_af_add_section_destination_row_verb_singular() : Messages.slice_af_add_section_destination_row_verb_plural())
                    + Messages.slice_af_add_section_destination_has_data_before_overwrite()
                    + (rowsToCopy == 1 ? Messages.slice_af_add_section_destination_overwrite_singular() : Messages.slice_af_add_section_destination_overwrite_plural())
                    + Messages.slice_af_add_section_destination_has_data_suffix();
            }

            // The existing view cell must hold a formula calling the view function. Its value is
            // kept as text, empty when blank, for the processing-order check below.
            Range activationViewCell = sheet.Cells[viewRow, viewColumn];
            string activationFormula = activationViewCell.Formula as string;
            object activationValue = activationViewCell.Value2;
            string activationValueText = activationValue == null ? string.Empty : activationValue.ToString();

            if (string.IsNullOrEmpty(activationFormula)
                || activationFormula.IndexOf(Messages.slice_af_tm1_rpt_view_function(), StringComparison.OrdinalIgnoreCase) < 0)
            {
                return Messages.slice_af_add_section_activation_root_invalid();
            }

            // Called outside the try block. If no free id is found, the exception leaves
            // WriteSection and HandleAsync reports it; nothing has been written at that point.
            string activeFormName = GetActiveFormName(sheet);
            SectionContext writeState = new SectionContext();
            try
            {
                // The evaluated first argument supplies the root that NewViewFormula splits. The
                // literal arguments after the first are carried into the new formula unchanged.
                List<string> evaluatedArguments = FunctionHelper.ExtractFormulaParametersEvaluated(app, activationFormula);
                List<string> arguments = FunctionHelper.ExtractFormulaParameters(activationFormula);
                // The new view formula goes in the first empty cell to the right of the existing
                // view cell.
                Range createdTableHeaderRange = CreateRangeFromOtherRangeEnd(sheet, activationViewCell);

                WriteFormula(createdTableHeaderRange, NewViewFormula(
                    evaluatedArguments[0],
                    activeFormName,
                    arguments));

                writeState.FormulaCell = createdTableHeaderRange;
                string tableHeaderAddress = AddressOf(createdTableHeaderRange);
                // True when the evaluated first argument equals the view cell's current value
                // text. Row-function and header-cell formulas are only converted when this holds.
                bool inTableHeaderProcessingOrder = evaluatedArguments[0] == activationValueText;

                // Recorded before copying, so a failure during the copy still clears the
                // destination rows.
                writeState.NewRows = newSectionDestination;
                if (existingColumnRange == null)
                {
                    // Copies only the first data row and rebuilds its formulas against that source
                    // row. The new data range name then covers the entire new row.
                    CopyRows(sheet, existingDataRange.Row, newSectionStart, 1, columnCount);
                    ResetDataRows(sheet, existingDataRange.Row, newSectionStart, columnCount, tableHeaderAddress, inTableHeaderProcessingOrder);

                    newDataRow = newSectionStart;

                    AddNameAndChangeRange(
                        sheet,
                        DataRangeName + activeFormName,
                        sheet.Cells[newSectionStart, 1].EntireRow,
                        writeState);
                }
                else
                {
                    // Copies the column range's rows. The last copied row becomes the data row, so
                    // a 2-row column range copied to start at 16 gives newDataRow 17.
                    CopyRows(sheet, existingColumnRange.Row, newSectionStart, rowsToCopy, columnCount);

                    newDataRow = newSectionStart + rowsToCopy - 1;
                    // The fifth argument is sectionSize. The overload adds it to rowsToSkip and
                    // the column range height to get the offset for shifted references.
                    ResetDataRows(
                        sheet,
                        existingColumnRange,
                        newDataRow,
                        columnCount,
                        sectionSize,
                        rowsToSkip,
                        tableHeaderAddress,
                        inTableHeaderProcessingOrder);

                    // The repeated header is the column range shifted down by sectionSize +
                    // rowsToSkip + rowsToCopy - 1, the same sum ResetDataRows uses. With 5, 1 and
                    // 2 that is 7 rows.
                    Range rangeNewTableHeader = existingColumnRange.get_Offset(
                        sectionSize + rowsToSkip + rowsToCopy - 1,
                        0);
                    writeState.OffsetRow = rangeNewTableHeader;
                    // Marker cells are pointed at the new view cell before formats are copied.
                    // WriteFormulaCopy then puts these formulas back after its copy.
                    MarkRepeatedSectionHeader(rangeNewTableHeader, tableHeaderAddress);

                    AddNameAndChangeRange(
                        sheet,
                        DataRangeName + activeFormName,
                        sheet.Cells[newDataRow, 1].EntireRow,
                        writeState);
                    AddNameAndChangeRange(
                        sheet,
                        ColumnRangeName + activeFormName,
                        rangeNewTableHeader,
                        writeState);

                    // Brings over the column range's formatting while keeping the formulas just
                    // written into the new header.
                    WriteFormulaCopy(existingColumnRange, rangeNewTableHeader);
                }

                return null;
            }
            catch (Exception e)
            {
                // Undoes everything recorded so far. The returned error includes the exception
                // message.
                FinalizeWriteSection(writeState);
                newDataRow = 0;
                return Messages.slice_af_add_section_failed() + e.Message + ".";
            }
        }

        /// <summary>
        /// Rewrites the formulas of one copied data row. headerFormulas come from the source row
        /// and oldFormulas from the copy at firstRow, both indexed by column number from 1. The
        /// function checks run in order, and the first one found decides the rewrite. Cells without
        /// a formula are skipped, and only changed cells are written back.
        /// </summary>
        private static void ResetDataRows(
            Worksheet sheet,
            int headerRow,
            int firstRow,
            int columnCount,
            string tableHeaderAddress,
            bool inTableHeaderProcessingOrder)
        {
            string[] headerFormulas = GetRowFormulas(sheet, headerRow, columnCount);
            string[] oldFormulas = GetRowFormulas(sheet, firstRow, columnCount);
            string[] newFormulas = (string[])oldFormulas.Clone();

            for (int column = 1; column <= columnCount; column++)
            {
                string originalFormula = newFormulas[column];
                if (!HasFormula(originalFormula))
                {
                    continue;
                }

                if (ContainsFunction(originalFormula, Messages.TableHeaderMetaDataFunction()))
                {
                    // The row definition is built from the source row's formula, with the new view
                    // cell address as its first argument.
                    newFormulas[column] = WithFirstArgument(Messages.RowDefFunction(), headerFormulas[column], tableHeaderAddress);
                }
                else if (ContainsFunction(originalFormula, Messages.RowFunction()))
                {
                    // Re-pointed at the new view cell only in processing order; otherwise the
                    // copied formula stays as it is.
                    if (inTableHeaderProcessingOrder)
                    {
                        newFormulas[column] = WithFirstArgument(Messages.RowMetaDataFunction(), originalFormula, tableHeaderAddress);
                    }
                }
                else if (ContainsFunction(originalFormula, Messages.TableHeaderCellDefFunction()))
                {
                    if (inTableHeaderProcessingOrder)
                    {
                        newFormulas[column] = WithFirstArgument(Messages.TableHeaderCellMetaDataFunction(), originalFormula, tableHeaderAddress);
                    }
                }
                else
                {
                    // Any other formula has its row clauses rewritten to the destination row.
                    newFormulas[column] = UpdateRowReferences(originalFormula, firstRow);
                }
            }

            WriteFormulasWhenChanged(sheet, firstRow, oldFormulas, newFormulas);
        }

        /// <summary>
        /// Rewrites the copied data row of a section that has a column range;
        /// firstExistingDataRange receives that column range. Header formulas are read from its
        /// last row. Inside row-function formulas, references into its rows and first column are
        /// shifted by relativeRowOffset. Formulas that match none of the listed functions are left
        /// as copied.
        /// </summary>
        private static void ResetDataRows(
            Worksheet sheet,
            Range firstExistingDataRange,
            int firstNewDataRow,
            int columnCount,
            int firstExistingTableHeaderRow,
            int rowsToSkip,
            string tableHeaderAddress,
            bool inTableHeaderProcessingOrder)
        {
            string[] firstExistingTableHeaderFormulas = GetRowFormulas(
                sheet,
                firstExistingDataRange.Row + firstExistingDataRange.Rows.Count - 1,
                columnCount);
            string[] oldFormulas = GetRowFormulas(sheet, firstNewDataRow, columnCount);
            string[] newFormulas = (string[])oldFormulas.Clone();
            int firstExistingRow = firstExistingDataRange.Row;
            int lastExistingRow = firstExistingDataRange.Row + firstExistingDataRange.Rows.Count - 1;
            // Example: sectionSize 5, rowsToSkip 1 and a column range of 2 rows at rows 10-11 give
            // 5 + 1 + 2 - 1 = 7, so a reference to row 11 becomes row 18.
            int relativeRowOffset = firstExistingTableHeaderRow + rowsToSkip + firstExistingDataRange.Rows.Count - 1;

            for (int column = 1; column <= columnCount; column++)
            {
                string originalFormula = newFormulas[column];
                if (!HasFormula(originalFormula))
                {
                    continue;
                }

                if (ContainsFunction(originalFormula, Messages.TableHeaderMetaDataFunction()))
                {
                    newFormulas[column] = WithFirstArgument(
                        Messages.RowDefFunction(),
                        firstExistingTableHeaderFormulas[column],
                        tableHeaderAddress);
                }
                else if (ContainsFunction(originalFormula, Messages.RowFunction()))
                {
                    // Every argument after the first that resolves as a range on this sheet,
                    // within the column range's rows and first column, is rewritten. The new
                    // address has an absolute row and a relative column. Arguments that cannot be
                    // resolved throw and are kept unchanged.
                    List<string> arguments = FunctionHelper.ExtractFormulaParameters(originalFormula);
                    for (int argumentIndex = 1; argumentIndex < arguments.Count; argumentIndex++)
                    {
                        try
                        {
                            Range referencedRange = sheet.Range[arguments[argumentIndex]];
                            if (referencedRange.Row >= firstExistingRow
                                && referencedRange.Row <= lastExistingRow
                                && referencedRange.Column == firstExistingDataRange.Column)
                            {
                                arguments[argumentIndex] = referencedRange
                                    .get_Offset(relativeRowOffset, 0)
                                    .get_Address(true, false);
                            }
                        }
                        catch
                        {
                            // Preserve formulas that are not plain same-sheet references.
                        }
                    }

                    // The rebuilt formula is written only in processing order; otherwise the
                    // shifted arguments are discarded and the copied formula stays.
                    if (inTableHeaderProcessingOrder)
                    {
                        newFormulas[column] = Messages.RowDefFormulaPrefix() + tableHeaderAddress + ","
                            + string.Join(",", arguments.Skip(1)) + ")";
                    }
                }
                else if (ContainsFunction(originalFormula, Messages.TableHeaderCellDefFunction()))
                {
                    if (inTableHeaderProcessingOrder)
                    {
                        newFormulas[column] = WithFirstArgument(
                            Messages.TableHeaderCellMetaDataFunction(),
                            originalFormula,
                            tableHeaderAddress);
                    }
                }
                else if (ContainsFunction(originalFormula, Messages.RowReferencingFunction())
                    || ContainsFunction(originalFormula, Messages.CellReferencingFunction()))
                {
                    newFormulas[column] = UpdateRowReferences(originalFormula, firstNewDataRow);
                }
            }

            WriteFormulasWhenChanged(sheet, firstNewDataRow, oldFormulas, newFormulas);
        }

        /// <summary>
        /// Rewrites each header cell whose formula contains the marker function as a header-cell
        /// call whose first argument is the given address. The caller passes the new view cell's
        /// address; all other cells are untouched.
        /// </summary>
        private static void MarkRepeatedSectionHeader(Range tableHeaderRange, string dataRowAddress)
        {
            foreach (Range cell in tableHeaderRange.Cells)
            {
                string formula = cell.Formula as string;
                if (HasFormula(formula) && ContainsFunction(formula, Messages.TableHeaderCellMarkerFunction()))
                {
                    WriteFormula(
                        cell,
                        WithFirstArgument(Messages.TableHeaderCellFunction(), formula, dataRowAddress));
                }
            }
        }

        /// <summary>
        /// Builds a call to the given function from formula's arguments, with the first replaced by
        /// newFirst and the rest kept in order. The function name in formula is not kept, which is
        /// how callers swap one function for another.
        /// </summary>
        public static string WithFirstArgument(string function, string formula, string newFirst)
        {
            List<string> arguments = FunctionHelper.ExtractFormulaParameters(formula);
            return Messages.Equal() + function + "(" + newFirst + "," + string.Join(",", arguments.Skip(1)) + ")";
        }

        /// <summary>
        /// Splits the evaluated first argument on the quote-and-comma separator and needs at least
        /// two parts. The first two parts are kept, anything after them is replaced by newViewId,
        /// and the literal arguments from the second onward follow. Example: parts P0, P1 and P2
        /// give a formula carrying P0, P1 and then the new id. Fewer than two parts throws, and
        /// WriteSection rolls back.
        /// </summary>
        public static string NewViewFormula(string evaluatedFirstArgument, string newViewId, IList<string> arguments)
        {
            string[] root = evaluatedFirstArgument.Split(new[] { Messages.QuoteAndComma() }, StringSplitOptions.None);
            if (root.Length < 2)
            {
                throw new InvalidOperationException(
                    Messages.slice_af_add_section_invalid_activation_root_start()
                    + evaluatedFirstArgument
                    + Messages.slice_af_add_section_invalid_activation_root_end());
            }

            return Messages.ViewFormulaPrefix() + root[0]
                + Messages.QuoteAndComma() + root[1]
                + Messages.QuoteAndComma() + newViewId
                + Messages.ViewIdSeparator() + string.Join(",", arguments.Skip(1)) + ")";
        }

        /// <summary>
        /// Runs two passes: first row= clauses for the row prefix, then row= clauses for the
        /// row-equals prefix. The second pass sees the output of the first, and each pass leaves
        /// the formula alone when its prefix followed by '(' is absent.
        /// </summary>
        public static string UpdateRowReferences(string formula, int destinationRow)
        {
            return ChangeClause(
                ChangeClause(formula, RowClauseRegex, Messages.RowPrefix(), destinationRow),
                EqualsRowClauseRegex,
                Messages.RowEqualsPrefix(),
                destinationRow);
        }

        /// <summary>
        /// Returns null when the value is usable, else an error message; rowsToSkip is always set,
        /// falling back to 1. Missing args, a missing key or a JSON null give the default. The sign
        /// is dropped, so -3 becomes 3; 0 is accepted and anything above 100 is refused.
        /// </summary>
        public static string ReadRowsToSkip(JObject args, out int rowsToSkip)
        {
            rowsToSkip = DefaultRowsToSkip;
            JToken token = args == null ? null : args[Messages.RowsToSkipArgument()];
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            int parsed;
            if (!int.TryParse(token.ToString(), out parsed))
            {
                return Messages.slice_af_add_section_invalid_rows_to_skip();
            }

            parsed = Math.Abs(parsed);
            if (parsed > MaxRowsToSkip)
            {
                return Messages.slice_af_rows_to_skip_limit_range_start()
                    + MaxRowsToSkip.ToString()
                    + Messages.slice_af_rows_to_skip_limit_range_end();
            }

            rowsToSkip = parsed;
            return null;
        }

        private static string ChangeClause(string formula, Regex regex, string clausePrefix, int destinationRow)
        {
            // The prefix test ignores case and exits early, so formulas without the clause pass
            // through untouched.
            if (string.IsNullOrEmpty(formula)
                || formula.IndexOf(clausePrefix + "(", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return formula;
            }

            // Each match is replaced by the prefix and '(', the parts RowParameterRegex finds in
            // group 1, an optional delimiter, the destination row, a comma, the match's group 2
            // and ')'. A match whose group 1 does not fit RowParameterRegex is kept as it was.
            return regex.Replace(
                formula,
                match =>
                {
                    string parameterText = match.Groups[1].Value.Trim();
                    string rowParameter = match.Groups[2].Value.Trim();
                    Match rowMatch = RowParameterRegex.Match(parameterText);
                    if (!rowMatch.Success)
                    {
                        return match.Value;
                    }

                    // The delimiter is added only when the text captured before '=' starts with
                    // it.
                    string separator = rowMatch.Groups[1].Value.StartsWith(Messages.ClauseDelimiter(), StringComparison.Ordinal)
                        ? Messages.ClauseDelimiter()
                        : string.Empty;

                    return clausePrefix + "("
                        + rowMatch.Groups[1].Value
                        + rowMatch.Groups[2].Value
                        + separator
                        + destinationRow.ToString()
                        + ","
                        + rowParameter
                        + ")";
                });
        }

        /// <summary>
        /// Deletes the created names, then clears the header rows, the destination rows and the new
        /// view cell. Each step runs in TryAction, so one failure does not stop the rest.
        /// ClearContents removes values and formulas but leaves any formats the copies pasted.
        /// </summary>
        private static void FinalizeWriteSection(SectionContext state)
        {
            foreach (Name nameToClear in state.CreatedNames)
            {
                TryAction(() => nameToClear.Delete());
            }

            if (state.OffsetRow != null)
            {
                TryAction(() => state.OffsetRow.ClearContents());
            }

            if (state.NewRows != null)
            {
                TryAction(() => state.NewRows.ClearContents());
            }

            if (state.FormulaCell != null)
            {
                TryAction(() => state.FormulaCell.ClearContents());
            }
        }

        /// <summary>
        /// Adds a sheet-level name and records it at once, so a later failure deletes it. If Add
        /// throws, nothing is recorded.
        /// </summary>
        private static void AddNameAndChangeRange(
            Worksheet sheet,
            string name,
            Range range,
            SectionContext state)
        {
            Name newName = sheet.Names.Add(name, range, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            state.CreatedNames.Add(newName);
        }

        /// <summary>
        /// Copies rowCount full-width rows, columns 1 to columnCount, with Range.Copy. This brings
        /// formats along and adjusts relative references the way Excel's copy does.
        /// </summary>
        private static void CopyRows(
            Worksheet sheet,
            int sourceRow,
            int destinationRow,
            int rowCount,
            int columnCount)
        {
            GetRange(sheet, sourceRow, rowCount, columnCount)
                .Copy(GetRange(sheet, destinationRow, rowCount, columnCount));
        }

        /// <summary>
        /// Captures the destination formulas, pastes the source over them and then writes the
        /// captured formulas back. The destination ends up with the source's formatting but its own
        /// formulas.
        /// </summary>
        private static void WriteFormulaCopy(Range source, Range destination)
        {
            object formula = destination.Formula;
            source.Copy(destination);
            destination.Formula = formula;
        }

        /// <summary>
        /// Reads one row's formulas in one call and returns them by column number, with index 0
        /// unused and blanks as empty strings. A one-cell range yields a scalar instead of an
        /// array, so that case fills only index 1. The array bounds are read rather than assumed.
        /// </summary>
        private static string[] GetRowFormulas(Worksheet sheet, int row, int columnCount)
        {
            string[] formulas = new string[columnCount + 1];
            object range = GetRange(sheet, row, 1, columnCount).Formula;
            object[,] values = range as object[,];

            if (values == null)
            {
                formulas[1] = range == null ? string.Empty : range.ToString();
                return formulas;
            }

            int rowOffset = values.GetLowerBound(0);
            int columnOffset = values.GetLowerBound(1);
            for (int column = 1; column <= columnCount; column++)
            {
                object value = values[rowOffset, columnOffset + column - 1];
                formulas[column] = value == null ? string.Empty : value.ToString();
            }

            return formulas;
        }

        private static void WriteFormulasWhenChanged(
            Worksheet sheet,
            int row,
            string[] originalFormulas,
            string[] newFormulas)
        {
            // Only cells whose formula text differs under ordinal comparison are written, so
            // untouched cells keep their copied content.
            for (int column = 1; column < newFormulas.Length; column++)
            {
                if (!string.Equals(originalFormulas[column], newFormulas[column], StringComparison.Ordinal))
                {
                    WriteFormula(sheet.Cells[row, column], newFormulas[column]);
                }
            }
        }

        private static void WriteFormula(Range cell, string value)
        {
            // When the number format contains the mask character and the value is a formula, the
            // format is set to the text format code while the formula is written and then
            // restored. Otherwise the formula is written directly.
            string originalFormat = cell.NumberFormat as string;
            bool preserveFormat = originalFormat != null
                && originalFormat.Contains(Messages.MaskReplacementCharacter())
                && value != null
                && value.StartsWith(Messages.Equal());

            if (preserveFormat)
            {
                cell.NumberFormat = Messages.TextFormatCode();
            }

            cell.Formula = value;

            if (preserveFormat)
            {
                cell.NumberFormat = originalFormat;
            }
        }

        /// <summary>
        /// Rectangle from column 1 to columnCount covering rowCount rows from firstRow; a rowCount
        /// of 1 gives a single row.
        /// </summary>
        private static Range GetRange(Worksheet sheet, int firstRow, int rowCount, int columnCount)
        {
            return sheet.Range[
                sheet.Cells[firstRow, 1],
                sheet.Cells[firstRow + rowCount - 1, columnCount]];
        }

        /// <summary>
        /// Walks right and returns the first cell whose value is empty, always at least one column
        /// over. Example: with the source at C5 and D5, E5 filled, it returns F5.
        /// </summary>
        private static Range CreateRangeFromOtherRangeEnd(Worksheet sheet, Range sourceRange)
        {
            Range end = sourceRange;
            do
            {
                end = sheet.Cells[end.Row, end.Column + 1];
            }
            while (end.Value2 != null);

            return end;
        }

        /// <summary>
        /// Picks a random id not yet used on this sheet. Used ids are the suffixes after either
        /// prefix in the sheet's names, plus the keys registered for this workbook and sheet in
        /// ActiveForm.ActiveForms. Comparison ignores case.
        /// </summary>
        private static string GetActiveFormName(Worksheet sheet)
        {
            var usedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (object item in sheet.Names)
            {
                Name excelName = (Name)item;
                string name = excelName.Name ?? string.Empty;
                foreach (string prefix in new[] { DataRangeName, ColumnRangeName })
                {
                    // The prefix may occur anywhere in a name; everything after it counts as an
                    // id.
                    int index = name.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
                    if (index >= 0)
                    {
                        usedIds.Add(name.Substring(index + prefix.Length));
                    }
                }
            }

            string activeFormKey = Messages.ActiveFormsKeyPrefix()
                + ((Workbook)sheet.Parent).Name
                + Messages.WorkbookWorksheetSeparator()
                + sheet.Name;
            ConcurrentDictionary<string, ActiveForm> names;
            if (ActiveForm.ActiveForms.TryGetValue(activeFormKey, out names))
            {
                foreach (string name in names.Keys)
                {
                    usedIds.Add(name);
                }
            }

            for (int attempt = 0; attempt < MaxNamePostfixGenerationAttempts; attempt++)
            {
                int postfix = (int)(GeneratedNamePostfixRandom.NextDouble()
                    * GeneratedNamePostfixMaximum);
                string candidate = postfix.ToString();
                if (!usedIds.Contains(candidate))
                {
                    return candidate;
                }
            }

            throw new InvalidOperationException(
                Messages.slice_af_add_section_naming_unavailable());
        }

        /// <summary>
        /// Resolves a name through sheet.Range and turns any exception into null.
        /// </summary>
        private static Range FindRange(Worksheet sheet, string name)
        {
            try
            {
                return sheet.Range[name];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Right-most used column number, at least 1. Example: a used range starting at column C
        /// and 4 columns wide gives 3 + 4 - 1 = 6.
        /// </summary>
        private static int GetColumnCount(Worksheet sheet)
        {
            Range used = sheet.UsedRange;
            return Math.Max(1, used.Column + used.Columns.Count - 1);
        }

        /// <summary>
        /// Uses the selection's first column when it lies within 1 to columnCount. A non-range
        /// selection, or a column outside that span, gives 1.
        /// </summary>
        private static int ResolveColumnToProcess(Application app, int columnCount)
        {
            Range selection = app.Selection as Range;
            if (selection == null)
            {
                return 1;
            }

            int column = selection.Column;
            if (column < 1 || column > columnCount)
            {
                return 1;
            }

            return column;
        }

        /// <summary>
        /// COUNTA counts every non-empty cell, including formulas that return empty text.
        /// </summary>
        private static double GetFilledCellCount(Application app, Range range)
        {
            return Convert.ToDouble(app.WorksheetFunction.CountA(range));
        }

        private static string AddressOf(Range range)
        {
            // Absolute A1 address including workbook and sheet, so the rewritten formulas name the
            // new view cell fully.
            return range.get_Address(true, true, XlReferenceStyle.xlA1, true);
        }

        private static string FormatRows(int firstRow, int rowCount)
        {
            // A single row gets the singular phrase; otherwise the first and last row numbers are
            // joined with the range wording.
            if (rowCount == 1)
            {
                return Messages.slice_af_add_section_rows_singular() + firstRow;
            }

            return Messages.slice_af_add_section_rows_plural()
                + firstRow + Messages.slice_af_add_section_rows_to() + (firstRow + rowCount - 1);
        }

        private static bool HasFormula(string formula)
        {
            // Only text starting with the Equal marker counts as a formula; constants and blanks
            // do not.
            return !string.IsNullOrEmpty(formula) && formula.StartsWith(Messages.Equal(), StringComparison.Ordinal);
        }

        private static bool ContainsFunction(string formula, string function)
        {
            // A case-insensitive substring test, not a parse, so any occurrence of the text
            // counts.
            return formula.IndexOf(function, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void ReleaseRange(Range range)
        {
            // Failures to select are ignored.
            TryAction(() => range.Select());
        }

        /// <summary>
        /// Runs the action and swallows any exception. Used for rollback and selection steps whose
        /// failure must not stop the caller.
        /// </summary>
        private static void TryAction(Action action)
        {
            try
            {
                action();
            }
            catch
            {
            }
        }
    }
}
