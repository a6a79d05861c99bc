/*
 * Reads the report formula in the chosen cell, runs its cube query through the matching server
 * instance and lays the result out as a block that starts at that cell. When a drill is asked for
 * and displayNames already holds a query for the instance, the stored MDX is parsed and rebuilt
 * with one set on one axis expanded around the clicked member, and that rebuilt text replaces the
 * formula's MDX. Titles go into a two-dimensional array that is written in one assignment; data
 * goes either into the same array as values or into CellCache plus a single R1C1 lookup formula
 * over the data range. The method shares state through displayNames, CellCache and IsCalculating,
 * and its steps run in a fixed order: parse parameters, resolve instance, rebuild MDX, execute,
 * insert rows, write, name ranges, record drillable cells, format, store the query.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Pelbedex.TM1.API;
using ExcelDna.Integration;
using Pelbedex.TM1.AF;
using Pelbedex.TM1;
using Microsoft.Office.Interop.Excel;
using Excel = Microsoft.Office.Interop.Excel;

namespace App.ButtonMigration
{
    internal partial class ActiveFormRenderer
    {
        /// <summary>
        /// bIsRow with iPosition picks the set to drill: axis 1 when bIsRow is true, axis 0
        /// otherwise, and iPosition is the set's index on that axis. bTriggerZeros turns the drill
        /// on and also reselects the element's cell at the end; oActiveFormElement supplies both
        /// the member's unique name and that cell.
        /// </summary>
        public static void RenderActiveForm(Worksheet oActiveSheet, string sSelectAddress, Boolean bTriggerZeros, ActiveFormElement oActiveFormElement, Boolean bIsRow, int iPosition)
        {
            Stopwatch sw = new Stopwatch();

            Excel.Application oApp = ExcelDnaUtil.Application as Excel.Application;

            // An address that the sheet cannot resolve is logged and ends the method before
            // anything is read or written.
            Excel.Range oSelectCell = null;
            try
            {
                oSelectCell = oActiveSheet.Range[sSelectAddress];
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, Resources.NavigationExecuteActiveFormError1, oActiveSheet.Name, sSelectAddress);
                return;
            }

            sw.Start();

            // Parameters are read from the cell's formula text with Excel evaluating them, so
            // references in the formula become their current values. By index: 0 is the instance
            // key used for names and stored MDX, 1 the server, 2 the MDX, and 3 to 5 are optional.
            string sFormula = oSelectCell.Formula as string;
            List<string> sFormulaParameters = FunctionHelper.ExtractFormulaParametersEvaluated(oApp, sFormula);
            string sFormulaInstance = sFormulaParameters[0];
            string sFormulaServer = sFormulaParameters[1];
            string sFormulaMDX = sFormulaParameters[2];
            // Defaults that hold when the formula has only three parameters: data is written as
            // formulas and no attribute formatting block is used.
            bool bFormulaDisplayValues = true;
            bool bFormulaAttributeNames = false;
            Dictionary<string, Dictionary<string,string>> formulaVirtualConsolidation = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            if (sFormulaParameters.Count() > 3)
            {
                string sFormulaDisplayValues = sFormulaParameters[3];
                // Any fourth parameter other than ConstantNull keeps the formula mode; only
                // ConstantNull switches to writing plain values.
                bFormulaDisplayValues = sFormulaDisplayValues != Resources.Constants.ConstantNull;
            }
            // The fifth parameter, when present, maps members to an attribute whose value is shown
            // as the title instead of the member name.
            Boolean bFormulaUseVirtualConsolidation = false;
            try
            {
                if (sFormulaParameters.Count() > 4)
                {
                    bFormulaUseVirtualConsolidation = true;
                    // The prefix is removed once as a whole word when the parameter starts with
                    // it.
                    VirtualConsolidation oVirtualConsolidation = FunctionHelper.SplitConsolidation(sFormulaParameters[4].StartsWith(AddIn.VirtualConsolidationPrefix, StringComparison.Ordinal) ? sFormulaParameters[4].Substring(AddIn.VirtualConsolidationPrefix.Length) : sFormulaParameters[4]);
                    for (int iVC = 0; iVC < oVirtualConsolidation.Members.Count(); iVC++)
                    {
                        // Each entry must split into exactly three parts on ':'. The first two are
                        // matched against a member's split unique name and the third is the
                        // attribute to show, so "A:B:C" maps A then B to attribute C. Entries with
                        // any other part count are skipped.
                        string[] asMemberParts = oVirtualConsolidation.Members[iVC].Split(':');
                        if (asMemberParts.Length == 3)
                        {
                            if (!formulaVirtualConsolidation.ContainsKey(asMemberParts[0]))
                            {
                                formulaVirtualConsolidation.Add(asMemberParts[0], new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
                            }
                            // On a duplicate first-and-second pair the earlier entry wins, and
                            // both keys compare case-insensitively.
                            if (!formulaVirtualConsolidation[asMemberParts[0]].ContainsKey(asMemberParts[1]))
                            {
                                formulaVirtualConsolidation[asMemberParts[0]].Add(asMemberParts[1], asMemberParts[2]);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while parsing turns the feature off completely rather than keeping a
                // partial map.
                bFormulaUseVirtualConsolidation = false;
                AddIn.Error(ex, Resources.NavigationExecuteActiveFormError1_0, sSelectAddress);
            }
            Excel.Range oAttributeReferences = null;
            if (sFormulaParameters.Count() > 5)
            {
                try
                {
                    // The sixth parameter is reread without evaluation so that it stays a range
                    // address and is not replaced by the cell values it points to.
                    List<string> sFormulaParametersAll = FunctionHelper.ExtractFormulaParameters(sFormula);
                    oAttributeReferences = oApp.Range[sFormulaParametersAll[5]];
                    // The reference block must be exactly 7 rows by 2 columns, because later steps
                    // read fixed cells from it: row 1 holds the column-title format and rows 2 to
                    // 7 hold one format per title kind. Any other shape is logged and attribute
                    // formatting stays off.
                    if (oAttributeReferences.Rows.Count == 7 && oAttributeReferences.Columns.Count == 2)
                    {
                        bFormulaAttributeNames = true;
                    }
                    else
                    {
                        AddIn.Error(Resources.NavigationExecuteActiveFormError1_1, sFormulaInstance);
                    }
                }
                catch (Exception ex)
                {
                    AddIn.Error(ex, Resources.NavigationExecuteActiveFormError1_2, sFormulaInstance);
                }
            }

            Instance oInstance;
            try
            {
                // Instances are looked up by the server parameter, while names and stored queries
                // are keyed by the instance parameter.
                oInstance = Instances.Current[sFormulaServer];
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, Resources.NavigationExecuteActiveFormError2, sFormulaServer, sSelectAddress);
                return;
            }

            // A server that is not logged in ends the method quietly, with no error and nothing
            // written.
            if (!oInstance.IsLoggedIn) return;


            sw.Stop();
            AddIn.Debug(Resources.NavigationExecuteActiveFormDebug1, sFormulaInstance, sw.ElapsedMilliseconds);

            // Drill Function
            if (bTriggerZeros && displayNames.ContainsKey(sFormulaInstance))
            {
                sw.Restart();

                // Maps the caller's flag to an axis index: rows are axis 1 and columns are axis 0,
                // matching how the cellset axes are used further down.
                int iPositiontemp = bIsRow ? 1 : 0;

                // The drill starts from the query stored by the previous render for this instance,
                // not from the formula's MDX, so drills build on one another.
                string sCurrentMDX = displayNames[sFormulaInstance];
                MDXParserResponse oAST = oInstance.ParseMDX(sCurrentMDX);

                sw.Stop();
                AddIn.Debug(Resources.NavigationExecuteActiveFormDebug2, sFormulaInstance, sw.ElapsedMilliseconds);

                sw.Restart();

                StringBuilder oSelectBuilder = new StringBuilder();

                // Build WITH
                if (oAST.With != null && oAST.With.Count() > 0)
                {
                    // Add WITH
                    oSelectBuilder.Append(Resources.NavigationExecuteActiveFormWith);
                    for (int iWC = 0; iWC < oAST.With.Count(); iWC++)
                    {
                        oSelectBuilder.Append(Resources.NavigationExecuteActiveFormWithClause);
                        oSelectBuilder.Append(oAST.With[iWC].Clause);
                    }
                    oSelectBuilder.Append(Resources.NavigationExecuteActiveFormWithClause);
                }

                // Build SELECT
                oSelectBuilder.Append(Resources.NavigationExecuteActiveFormSelect);
                // Every axis is printed back set by set with its NON EMPTY flag kept. Each piece
                // appends a trailing character, which the Remove calls after the loops trim away.
                for (int iSC = 0; iSC < oAST.Select.Axes.Count(); iSC++)
                {
                    // Add NONEMPTY if option selected
                    if (oAST.Select.Axes[iSC].IsNonEmpty) oSelectBuilder.Append(Resources.NavigationExecuteActiveFormNonEmpty);
                    // Loop thru AST and reprint it out
                    for (int iSS = 0; iSS < oAST.Select.Axes[iSC].Sets.Count(); iSS++)
                    {
                        // Handle the drilled Set
                        if (iSC == iPositiontemp && iSS == iPosition)
                        {
                            // Only the set at the chosen axis and position gets the member's
                            // unique name added through the drill-down format; every other set is
                            // reprinted unchanged.
                            oSelectBuilder.AppendFormat(Resources.NavigationExecuteActiveFormDrillDownSet3, oAST.Select.Axes[iSC].Sets[iSS].Clause, oActiveFormElement.Member.UniqueName);
                        }
                        // Handle all other Sets
                        else
                        {
                            // A position that matches no set on the chosen axis leaves the query
                            // unchanged apart from this reprinting.
                            oSelectBuilder.AppendFormat(Resources.NavigationExecuteActiveFormDrillDownSet1, oAST.Select.Axes[iSC].Sets[iSS].Clause);
                        }
                    }
                    // Drop last character
                    oSelectBuilder.Remove(oSelectBuilder.Length - 1, 1);
                    // Axis name
                    oSelectBuilder.AppendFormat(Resources.NavigationExecuteActiveFormDrillDownSet2, iSC);
                }
                // Drop last character
                oSelectBuilder.Remove(oSelectBuilder.Length - 1, 1);
                // Add FROM clause
                oSelectBuilder.AppendFormat(Resources.NavigationExecuteActiveFormDrillDownFrom, oAST.From);

                // Add WHERE clause
                if (oAST.Where != null && oAST.Where.Count > 0)
                {
                    // Open WHERE CLAUSE
                    oSelectBuilder.Append(Resources.NavigationExecuteActiveFormDrillDownWhere);
                    // Loop thru WHERE ASTs
                    for (int iWR = 0; iWR < oAST.Where.Count; iWR++)
                    {
                        // WHERE tuples are reprinted in their original order, and the trailing
                        // character is trimmed before the bracket closes.
                        oSelectBuilder.AppendFormat(Resources.NavigationExecuteActiveFormDrillDownWhereClause, oAST.Where[iWR].Clause);
                    }
                    // Drop last character
                    oSelectBuilder.Remove(oSelectBuilder.Length - 1, 1);
                    // Close WHERE Clause
                    oSelectBuilder.Append(Resources.CloseBracket);
                }

                // Set the formula back
                sFormulaMDX = oSelectBuilder.ToString();

                sw.Stop();
                AddIn.Debug(Resources.NavigationExecuteActiveFormDebug3, sFormulaInstance, sw.ElapsedMilliseconds);
            }

            // Initialize Cellset so we always return an empty shape on the worksheet
            Cellset oCellset = new Cellset();

            // Query Execution
            try
            {
                sw.Restart();

                AddIn.Trace(Resources.NavigationExecuteActiveFormTrace1, sFormulaInstance, sFormulaMDX);

                oCellset = oInstance.ExecuteMDXActiveForm(sFormulaMDX);

                AddIn.Debug(Resources.NavigationExecuteActiveFormDebug4, sFormulaInstance, sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, Resources.NavigationExecuteActiveFormError4, oActiveSheet.Name, sSelectAddress);
            }

            // Axis 0 gives the data columns and axis 1 the data rows. The hierarchy counts give
            // the number of title rows above the data (columns) and title columns to its left
            // (rows).
            int iColumnCount = oCellset.Axes[0].Cardinality;
            int iRowCount = oCellset.Axes[1].Cardinality;
            // For example, 3 column tuples, 5 row tuples, 2 hierarchies on columns and 1 on rows
            // give a block 7 rows by 4 columns.
            int iColumnTitleCount = oCellset.Axes[0].Hierarchies.Count();
            int iRowTitleCount = oCellset.Axes[1].Hierarchies.Count();

            // DisplayInfoIndent for columns and rows
            List<bool> columnsIsIndent = new List<bool>();
            // One flag per hierarchy on the axis. The expanded lists are later passed to the
            // drillable-cell update and to the number format matrices.
            List<bool> columnsIsExpanded = new List<bool>();
            // Filling with false value
            for (int iColumn = 0; iColumn < iColumnTitleCount; iColumn++)
            {
                columnsIsIndent.Add(false);
                columnsIsExpanded.Add(true);
            }
            // Both display calls on each axis receive the indent list.
            oCellset.Axes[0].DisplayInfoIndent(columnsIsIndent);
            oCellset.Axes[0].DisplayInfoExpanded(columnsIsIndent);

            List<bool> rowsIsIndent = new List<bool>();
            List<bool> rowsIsExpanded = new List<bool>();
            // Filling with false value
            for (int iRow = 0; iRow < iRowTitleCount; iRow++)
            {
                rowsIsIndent.Add(false);
                rowsIsExpanded.Add(true);
            }
            oCellset.Axes[1].DisplayInfoIndent(rowsIsIndent);
            oCellset.Axes[1].DisplayInfoExpanded(rowsIsIndent);

            sw.Restart();

            // Create shape to place Query Results
            string s = string.Format(Resources.NavigationExecuteActiveFormFormatRange1, oSelectCell.Row + 1, oSelectCell.Row + oCellset.Axes[1].Cardinality + iColumnTitleCount - 1);
            // Inserts rows below the chosen cell for the block's height minus one, because the
            // block's first row is the cell's own row. With the cell on row 10, 5 data rows and 2
            // title rows, rows 11 to 16 are inserted.
            oActiveSheet.Rows[s].Insert(XlInsertShiftDirection.xlShiftDown);

            // Build Range values
            object[,] aoRangeValues = null;
            // The array holds titles and data together: title rows first, then data rows, with
            // row-title columns on the left.
            aoRangeValues = new object[iRowCount + iColumnTitleCount, iColumnCount + iRowTitleCount];
            for (int iDC = 0; iDC < iRowTitleCount; iDC++)
            {
                for (int iDR = 0; iDR < iColumnTitleCount; iDR++)
                {
                    // The top-left corner, where column titles and row titles overlap, is filled
                    // with empty strings. This keeps it from being written as empty values.
                    aoRangeValues[iDR, iDC] = Pelbedex.Core.Constants.EMPTY_STRING;
                }
            }

            // Collect Column Titles
            for (int iCC = 0; iCC < oCellset.Axes[0].Tuples.Count(); iCC++)
            {
                for (int iTC = 0; iTC < oCellset.Axes[0].Tuples[iCC].Members.Count(); iTC++)
                {
                    // A column tuple's members go down the title rows in its own column, shifted
                    // right past the row-title columns.
                    int iColumnIndex = iCC + iRowTitleCount;
                    int iRowIndex = iTC;
                    aoRangeValues[iRowIndex, iColumnIndex] = oCellset.Axes[0].Tuples[iCC].Members[iTC].Name;

                    // The attribute value replaces the name only when the member's split unique
                    // name matches a mapped pair and the member actually carries that attribute.
                    // In every other case the name written above stays.
                    if (bFormulaUseVirtualConsolidation) {
                        string[] asUniqueNameParts = oCellset.Axes[0].Tuples[iCC].Members[iTC].SplitUniqueName();
                        if (formulaVirtualConsolidation.ContainsKey(asUniqueNameParts[0])
                                                            && formulaVirtualConsolidation[asUniqueNameParts[0]].ContainsKey(asUniqueNameParts[1])
                                                            && oCellset.Axes[0].Tuples[iCC].Members[iTC].Attributes != null
                                                            && oCellset.Axes[0].Tuples[iCC].Members[iTC].Attributes.ContainsKey(formulaVirtualConsolidation[asUniqueNameParts[0]][asUniqueNameParts[1]]))
                        {
                            aoRangeValues[iRowIndex, iColumnIndex] = oCellset.Axes[0].Tuples[iCC].Members[iTC].Attributes[formulaVirtualConsolidation[asUniqueNameParts[0]][asUniqueNameParts[1]]];
                        }
                    }
                }
            }

            // Collect Row Titles
            List<string> indents = new List<string>();
            // A row tuple's members go across the row-title columns on its own row, shifted down
            // past the column-title rows.
            for (int iRC = 0; iRC < oCellset.Axes[1].Tuples.Count(); iRC++)
            {
                for (int iTR = 0; iTR < oCellset.Axes[1].Tuples[iRC].Members.Count(); iTR++)
                {
                    int iColumnIndex = iTR;
                    int iRowIndex = iRC + iColumnTitleCount;
                    aoRangeValues[iRowIndex, iColumnIndex] = oCellset.Axes[1].Tuples[iRC].Members[iTR].Name;

                    // Only the last row hierarchy adds to the indent list, so it ends up with
                    // exactly one entry per data row, in row order.
                    if (bFormulaAttributeNames && iTR == iRowTitleCount - 1)
                    {
                        // Build Indent Matrix
                        string sIndent = Pelbedex.Core.Constants.EMPTY_STRING;
                        // Members of type N with an indent below 4 keep the indent as a digit, so
                        // an indent of 2 gives "2". Deeper N members share ConstantIndentLevels,
                        // and members that are not N or have no element get
                        // ConstantIndentLevelCleared.
                        if (oCellset.Axes[1].Tuples[iRC].Members[iTR].Element != null && oCellset.Axes[1].Tuples[iRC].Members[iTR].Element.Type == ElementTypes.N)
                        {
                            if (oCellset.Axes[1].Tuples[iRC].Members[iTR].Indent < 4)
                            {
                                sIndent = oCellset.Axes[1].Tuples[iRC].Members[iTR].Indent.ToString();
                            }
                            else
                            {
                                sIndent = Resources.Constants.ConstantIndentLevels;
                            }
                        }
                        else
                        {
                            sIndent = Resources.Constants.ConstantIndentLevelCleared;
                        }
                        indents.Add(sIndent);
                    }

                    if (bFormulaUseVirtualConsolidation) {
                        string[] asUniqueNameParts = oCellset.Axes[1].Tuples[iRC].Members[iTR].SplitUniqueName();

                        if (formulaVirtualConsolidation.ContainsKey(asUniqueNameParts[0])
                                                            && formulaVirtualConsolidation[asUniqueNameParts[0]].ContainsKey(asUniqueNameParts[1])
                                                            && oCellset.Axes[1].Tuples[iRC].Members[iTR].Attributes != null
                                                            && oCellset.Axes[1].Tuples[iRC].Members[iTR].Attributes.ContainsKey(formulaVirtualConsolidation[asUniqueNameParts[0]][asUniqueNameParts[1]]))
                        {
                            aoRangeValues[iRowIndex, iColumnIndex] = oCellset.Axes[1].Tuples[iRC].Members[iTR].Attributes[formulaVirtualConsolidation[asUniqueNameParts[0]][asUniqueNameParts[1]]];
                        }
                    }
                }
            }

            // Collect Data (only when values are not written as formulas)
            if (!bFormulaDisplayValues)
            {
                for (int iCellI = 0; iCellI < oCellset.Cells.Count(); iCellI++)
                {
                    // Cells arrive row by row. With 3 columns, cell 7 is at data column 7 % 3 = 1
                    // and data row 7 / 3 = 2, before the title offsets are added.
                    int iCellColumn = (iCellI % iColumnCount) + iRowTitleCount;
                    int iCellRow = (iCellI / iColumnCount) + iColumnTitleCount;

                    // An empty cell value is written as 0.
                    aoRangeValues[iCellRow, iCellColumn] = oCellset.Cells[iCellI].Value == null ? 0 : oCellset.Cells[iCellI].Value;
                }
            }

            sw.Stop();
            AddIn.Debug(Resources.NavigationExecuteActiveFormDebug5, sFormulaInstance, sw.ElapsedMilliseconds);


            // Write Headers and Origin Range to Sheet
            sw.Restart();
            // The origin range covers the whole block, titles and data, with the chosen cell as
            // its top-left corner.
            Excel.Range oOriginRange = oActiveSheet.Range[oActiveSheet.Cells[oSelectCell.Row, oSelectCell.Column], oActiveSheet.Cells[oSelectCell.Row + iRowCount + iColumnTitleCount - 1, oSelectCell.Column + iRowTitleCount + iColumnCount - 1]];

            // Each range name ends with the instance key, so every report in the sheet has its own
            // set of names.
            string sNameRefOrigin = Resources.NavigationExecuteActiveFormOrigin + sFormulaInstance;
            oActiveSheet.Names.Add(sNameRefOrigin, oOriginRange);

            // The row-title area lies below the column titles. The column-title area, built next,
            // lies to the right of the row titles.
            Excel.Range oHeaderRange = oActiveSheet.Range[oActiveSheet.Cells[oSelectCell.Row + iColumnTitleCount, oSelectCell.Column], oActiveSheet.Cells[oSelectCell.Row + iRowCount + iColumnTitleCount - 1, oSelectCell.Column + iRowTitleCount - 1]];
            // Both title areas get a number format before the values are written. The formatting
            // step at the end replaces it.
            oHeaderRange.NumberFormat = Resources.NavigationExecuteActiveFormNumberFormat;

            Excel.Range oHeaderRange2 = oActiveSheet.Range[oActiveSheet.Cells[oSelectCell.Row, oSelectCell.Column + iRowTitleCount], oActiveSheet.Cells[oSelectCell.Row + iColumnTitleCount - 1, oSelectCell.Column + iRowTitleCount + iColumnCount - 1]];
            oHeaderRange2.NumberFormat = Resources.NavigationExecuteActiveFormNumberFormat;

            // Flag calculation while the values are written
            IsCalculating = true;

            // One assignment writes the whole array. IsCalculating stays raised until the write is
            // done.
            oOriginRange.Value2 = aoRangeValues;

            // The block's top-left entry overwrote the chosen cell, so the report formula is
            // written back into it afterwards.
            oSelectCell.Formula = sFormula;

            oApp.ScreenUpdating = false;
            IsCalculating = false;

            string sSelectName = Resources.NavigationExecuteActiveFormFormatted + sFormulaInstance;
            oActiveSheet.Names.Add(sSelectName, oHeaderRange);

            string sRefTitleName = Resources.NavigationExecuteActiveFormTitle + sFormulaInstance;
            oActiveSheet.Names.Add(sRefTitleName, oHeaderRange2);

            // The data range is the block minus both title areas. The formulas, the formats and
            // the drillable-cell positions are all placed from it.
            Excel.Range oDataRange = oActiveSheet.Range[oActiveSheet.Cells[oSelectCell.Row + iColumnTitleCount, oSelectCell.Column + iRowTitleCount], oActiveSheet.Cells[oSelectCell.Row + iRowCount + iColumnTitleCount - 1, oSelectCell.Column + iRowTitleCount + iColumnCount - 1]];

            sw.Stop();
            AddIn.Debug(Resources.NavigationExecuteActiveFormDebug6, sFormulaInstance, sw.ElapsedMilliseconds);


            // Write Excel data formulas
            sw.Restart();
            if (bFormulaDisplayValues)
            {
                try
                {
                    // Each cell is stored under a key built from workbook name, sheet name and
                    // sheet row and column. The keys use the same positions as the data range.
                    for (int iCellI = 0; iCellI < oCellset.Cells.Count(); iCellI++)
                    {
                        // Same row-by-row mapping as for values, but shifted by the chosen cell's
                        // position, so the key holds real sheet coordinates.
                        int iCellColumn = (iCellI % iColumnCount) + iRowTitleCount + oSelectCell.Column;
                        int iCellRow = (iCellI / iColumnCount) + iColumnTitleCount + oSelectCell.Row;
                        string sCellKey = string.Format(Resources.NavigationExecuteActiveFormCellKey, (oActiveSheet.Parent as Excel.Workbook).Name, oActiveSheet.Name, iCellRow, iCellColumn);
                        CellCache.TryAdd(sCellKey, oCellset.Cells[iCellI]);
                    }
                }
                catch (Exception ex)
                {
                    AddIn.Error(ex, Resources.NavigationExecuteActiveFormError5, sFormulaInstance);
                }

                StringBuilder oTitleFormulaBuilder = new StringBuilder();
                // One formula is built for the whole data range. It starts with server, cube and
                // instance, then adds one piece per hierarchy on every axis.
                oTitleFormulaBuilder.AppendFormat(Resources.NavigationExecuteActiveFormTitle2Start, sFormulaServer, oCellset.Cube.Name, sFormulaInstance);

                // Build Column Titles
                for (int iCT = 0; iCT < oCellset.Axes[0].Hierarchies.Count(); iCT++)
                {
                    // When a hierarchy has the same name as its dimension only one name is
                    // written; otherwise the dimension and the hierarchy are both written.
                    if (oCellset.Axes[0].Hierarchies[iCT].Dimension.Name == oCellset.Axes[0].Hierarchies[iCT].Name)
                    {
                        oTitleFormulaBuilder.AppendFormat(Resources.NavigationExecuteActiveFormTitle2Set2, oCellset.Axes[0].Hierarchies[iCT].Name);
                    }
                    else
                    {
                        oTitleFormulaBuilder.AppendFormat(Resources.NavigationExecuteActiveFormTitle2Set1, oCellset.Axes[0].Hierarchies[iCT].Dimension.Name, oCellset.Axes[0].Hierarchies[iCT].Name);
                    }
                    // Column hierarchies refer to the sheet row holding their titles. With data
                    // starting on row 12 and 2 title rows, they point at rows 10 and 11.
                    oTitleFormulaBuilder.AppendFormat(Resources.NavigationExecuteActiveFormTitle23Set1, oDataRange.Row - iColumnTitleCount + iCT);
                }
                // Build Row Titles
                for (int iRT = 0; iRT < oCellset.Axes[1].Hierarchies.Count(); iRT++)
                {
                    if (oCellset.Axes[1].Hierarchies[iRT].Dimension.Name == oCellset.Axes[1].Hierarchies[iRT].Name)
                    {
                        oTitleFormulaBuilder.AppendFormat(Resources.NavigationExecuteActiveFormTitle2Set2, oCellset.Axes[1].Hierarchies[iRT].Name);
                    }
                    else
                    {
                        oTitleFormulaBuilder.AppendFormat(Resources.NavigationExecuteActiveFormTitle2Set1, oCellset.Axes[1].Hierarchies[iRT].Dimension.Name, oCellset.Axes[1].Hierarchies[iRT].Name);
                    }
                    // Row hierarchies refer to the sheet column holding their titles, counted the
                    // same way from the data range's first column.
                    oTitleFormulaBuilder.AppendFormat(Resources.NavigationExecuteActiveFormTitle24Set1, oDataRange.Column - iRowTitleCount + iRT);
                }

                // A third axis is the slicer. Its members are written as fixed names from its
                // first tuple instead of title references.
                if (oCellset.Axes.Length == 3)
                {
                    for (int iC3 = 0; iC3 < oCellset.Axes[2].Hierarchies.Count(); iC3++)
                    {
                        if (oCellset.Axes[2].Hierarchies[iC3].Dimension.Name == oCellset.Axes[2].Hierarchies[iC3].Name)
                        {
                            oTitleFormulaBuilder.AppendFormat(Resources.NavigationExecuteActiveFormTitle2Set2, oCellset.Axes[2].Hierarchies[iC3].Name);
                        }
                        else
                        {
                            oTitleFormulaBuilder.AppendFormat(Resources.NavigationExecuteActiveFormTitle2Set1, oCellset.Axes[2].Hierarchies[iC3].Dimension.Name, oCellset.Axes[2].Hierarchies[iC3].Name);
                        }

                        oTitleFormulaBuilder.AppendFormat(Resources.NavigationExecuteActiveFormTitle2Set2, oCellset.Axes[2].Tuples[0].Members[iC3].Name);
                    }
                }

                // Drop last character
                oTitleFormulaBuilder.Remove(oTitleFormulaBuilder.Length - 1, 1);
                oTitleFormulaBuilder.Append(Resources.CloseBracket);

                sw.Stop();
                AddIn.Debug(Resources.NavigationExecuteActiveFormDebug7, sFormulaInstance, sw.ElapsedMilliseconds);

                // Write the formulas
                sw.Restart();

                IsCalculating = true;

                // Assigning one R1C1 formula to the whole range lets the title references follow
                // each cell's own position. IsCalculating is raised only around this write.
                oDataRange.FormulaR1C1 = oTitleFormulaBuilder.ToString();

                oApp.ScreenUpdating = false;
                IsCalculating = false;

                sw.Stop();
                AddIn.Debug(Resources.NavigationExecuteActiveFormDebug8, sFormulaInstance, sw.ElapsedMilliseconds);
            }
            sw.Restart();
            // Drillable cells are recorded from the top-left corner of each title area, together
            // with the sheet, the instance and the expanded flags.
            oCellset.Axes[0].UpdateDrillableCellsOnColumns(oActiveSheet.Name, oHeaderRange2.Row, oHeaderRange2.Column, sFormulaInstance, columnsIsExpanded);
            oCellset.Axes[1].UpdateDrillableCellsOnRows(oActiveSheet.Name, oHeaderRange.Row, oHeaderRange.Column, sFormulaInstance, rowsIsExpanded);
            sw.Stop();
            AddIn.Debug(Resources.NavigationExecuteActiveFormDebug9, sFormulaInstance, sw.ElapsedMilliseconds);

            if (bFormulaAttributeNames) {
                // Row titles and data rows that share an indent key are collected into one union
                // range, so each format is copied and pasted once per key instead of once per row.
                Dictionary<string, Excel.Range> columnRanges = new Dictionary<string, Excel.Range>();
                Dictionary<string, Excel.Range> rowRanges = new Dictionary<string, Excel.Range>();

                // Entry i of the indent list belongs to the i-th row of both the row-title area
                // and the data area.
                for (int iC3 = 0; iC3 < indents.Count; iC3++) {
                    var oTitleRowRange = oActiveSheet.Range[oActiveSheet.Cells[oHeaderRange.Row + iC3, oHeaderRange.Column], oActiveSheet.Cells[oHeaderRange.Row + iC3, oHeaderRange.Column + oHeaderRange.Columns.Count - 1]];
                    var oDataRowRange = oActiveSheet.Range[oActiveSheet.Cells[oDataRange.Row + iC3, oDataRange.Column], oActiveSheet.Cells[oDataRange.Row + iC3, oDataRange.Column + oDataRange.Columns.Count - 1]];

                    if (columnRanges.ContainsKey(indents[iC3]) == false) {
                        columnRanges.Add(indents[iC3], oTitleRowRange);
                    } else {
                        columnRanges[indents[iC3]] = oApp.Union(columnRanges[indents[iC3]], oTitleRowRange);
                    }

                    if (rowRanges.ContainsKey(indents[iC3]) == false) {
                        rowRanges.Add(indents[iC3], oDataRowRange);
                    } else {
                        rowRanges[indents[iC3]] = oApp.Union(rowRanges[indents[iC3]], oDataRowRange);
                    }
                }

                // Both lookups start from the same six keys. Column 1 of the reference block is
                // then pasted onto the row-title ranges and column 2 onto the data ranges.
                Dictionary<string, Excel.Range> sourceAttributeFormattingRow = new Dictionary<string, Excel.Range> { { Resources.Constants.ConstantNull, null }, { Resources.Constants.ConstantText, null }, { Resources.Constants.ConstantNumber, null }, { Resources.Constants.ConstantString, null }, { Resources.Constants.ConstantIndentLevels, null }, { Resources.Constants.ConstantIndentLevelCleared, null } };
                Dictionary<string, Excel.Range> sourceAttributeFormattingColumn = new Dictionary<string, Excel.Range> { { Resources.Constants.ConstantNull, null }, { Resources.Constants.ConstantText, null }, { Resources.Constants.ConstantNumber, null }, { Resources.Constants.ConstantString, null }, { Resources.Constants.ConstantIndentLevels, null }, { Resources.Constants.ConstantIndentLevelCleared, null } };
                // Rows 2 to 7 of the reference block are read in a fixed key order, so the block's
                // rows must follow that order.
                sourceAttributeFormattingRow[Resources.Constants.ConstantNull] = oAttributeReferences.Cells[2, 1];
                sourceAttributeFormattingRow[Resources.Constants.ConstantText] = oAttributeReferences.Cells[3, 1];
                sourceAttributeFormattingRow[Resources.Constants.ConstantNumber] = oAttributeReferences.Cells[4, 1];
                sourceAttributeFormattingRow[Resources.Constants.ConstantString] = oAttributeReferences.Cells[5, 1];
                sourceAttributeFormattingRow[Resources.Constants.ConstantIndentLevels] = oAttributeReferences.Cells[6, 1];
                sourceAttributeFormattingRow[Resources.Constants.ConstantIndentLevelCleared] = oAttributeReferences.Cells[7, 1];
                sourceAttributeFormattingColumn[Resources.Constants.ConstantNull] = oAttributeReferences.Cells[2, 2];
                sourceAttributeFormattingColumn[Resources.Constants.ConstantText] = oAttributeReferences.Cells[3, 2];
                sourceAttributeFormattingColumn[Resources.Constants.ConstantNumber] = oAttributeReferences.Cells[4, 2];
                sourceAttributeFormattingColumn[Resources.Constants.ConstantString] = oAttributeReferences.Cells[5, 2];
                sourceAttributeFormattingColumn[Resources.Constants.ConstantIndentLevels] = oAttributeReferences.Cells[6, 2];
                sourceAttributeFormattingColumn[Resources.Constants.ConstantIndentLevelCleared] = oAttributeReferences.Cells[7, 2];

                // Cell 1,2 of the block formats the whole column-title area; only formats are
                // pasted, not values.
                oAttributeReferences.Cells[1, 2].Copy();
                oHeaderRange2.PasteSpecial(XlPasteType.xlPasteFormats);

                // Each union of row titles gets the format stored under its indent key.
                foreach (KeyValuePair<string, Excel.Range> entry in columnRanges) {
                    sourceAttributeFormattingRow[entry.Key].Copy();
                    entry.Value.PasteSpecial(XlPasteType.xlPasteFormats);
                }
                // Each union of data rows gets the format from the second column stored under the
                // same key.
                foreach (KeyValuePair<string, Excel.Range> entry in rowRanges) {
                    sourceAttributeFormattingColumn[entry.Key].Copy();
                    entry.Value.PasteSpecial(XlPasteType.xlPasteFormats);
                }
            }

            sw.Restart();
            // The indent and number format matrices run last, so they apply on top of the pasted
            // formats.
            var indentMatrix = oCellset.Axes[1].BuildIndentMatrix();
            oHeaderRange.IndentLevel = indentMatrix;
            oHeaderRange.NumberFormat = oCellset.Axes[1].BuildExpandedMatrix(rowsIsExpanded, false);
            oHeaderRange2.NumberFormat = oCellset.Axes[0].BuildExpandedMatrix(columnsIsExpanded, true);
            sw.Stop();
            AddIn.Debug(Resources.NavigationExecuteActiveFormDebug10, sFormulaInstance, sw.ElapsedMilliseconds);

            // Update MDX with new MDX from cube view ast
            if (displayNames.ContainsKey(sFormulaInstance))
            {
                // The query that actually ran, drilled or not, is stored for the instance, so the
                // next drill starts from it.
                displayNames[sFormulaInstance] = sFormulaMDX;
            }
            else
            {
                displayNames.Add(sFormulaInstance, sFormulaMDX);
            }
            // After a drill, the clicked element's cell is selected again. A failure here is only
            // logged, since the block is already written.
            if (bTriggerZeros)
            {
                try
                {
                    oActiveSheet.Cells[oActiveFormElement.CellRow, oActiveFormElement.CellColumn].Select();
                }
                catch (Exception ex)
                {
                    AddIn.Error(ex, Resources.NavigationExecuteActiveForm2Error1, sFormulaInstance);
                }

            }
        }
    }
}
