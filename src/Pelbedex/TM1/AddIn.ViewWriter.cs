/*
 * Writes a TM1 view into the active Excel worksheet as a block of cells plus a formula that refers
 * to them. WriteViewToSheet first gets MDX text and a list of alias entries. For a native view it
 * builds the MDX from the column, row and title subsets fetched from the named instance; for a
 * cube view it takes the stored MDX and parses the alias keys. It then lays out the MDX, the
 * aliases and a sample formatting block downward from the target cell, hides those rows under a
 * sheet name, and writes a formula with their addresses into the cell below. Excel events stay
 * disabled for the whole run and are re-enabled on every exit path.
 */
namespace Pelbedex.TM1
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Dynamic;
    using System.Linq;
    using System.Reflection;
    using System.Security.Principal;
    using System.Text;
    using System.Text.RegularExpressions;

    using Pelbedex.TM1.API;

    using ExcelDna.Integration;

    using Microsoft.Office.Interop.Excel;

    using Application = Microsoft.Office.Interop.Excel.Application;
    using Color = System.Drawing.Color;
    using ColorTranslator = System.Drawing.ColorTranslator;
    using Range = Microsoft.Office.Interop.Excel.Range;

    public partial class AddIn : IExcelAddIn
    {
        private sealed partial class ViewSheetWriter
        {
            /// <summary>
            /// Only the row and column of target are used, and all cells are written on the active
            /// sheet. The method relies on instanceName, cubeName, view, target and referenceName
            /// being set before it is called.
            /// </summary>
            internal void WriteViewToSheet()
            {
                // rows is fixed at 1, so row3 below equals the target row and every later offset
                // counts from it.
                var rows = 1;

                var application = ExcelDnaUtil.Application as Application;

                // Every return and the rethrow below call EnableExcelEvents to undo this, so any
                // new exit path must do the same.
                Helper.DisableExcelEvents(application);

                var sheet = application.ActiveSheet as Worksheet;

                API.Instance instance;
                // Both branches fill this list, and each entry later becomes one cell in the row
                // under the MDX.
                List<string> aliases = new List<string>();
                // Starts as EmptyText and is replaced by whichever view-type branch runs.
                string mdx = Localization.Messages.EmptyText();

                try
                {
                    // An exception here or in the fetch below goes to the catch at the end of this
                    // block, which re-enables events, reports AddInError and returns without
                    // writing anything.
                    instance = Instances.Current[instanceName];
                    if (view.Type == Localization.Messages.NativeViewType())
                    {
                        var task = instance.GetNativeView(cubeName, view.Name, view.Private);
                        // Wait blocks the Excel thread until the view arrives, and a faulted task
                        // throws here into the same catch.
                        task.Wait();
                        var nativeViewWithAlias = task.Result;
                        StringBuilder sbWithAlias = new StringBuilder();

                        sbWithAlias.Append(Localization.Messages.MdxStart());

                        // The suppress-empty fragment goes before the first column set.
                        if (nativeViewWithAlias.SuppressEmptyColumns)
                        {
                            sbWithAlias.Append(Localization.Messages.MdxSuppressEmptyOn());
                        }

                        // Each column entry adds one set, chosen in this order: the named subset,
                        // else an explicit element list when the subset has no expression, else
                        // the subset expression. An MdxCrossJoin fragment follows every set.
                        for (var column = 0; column < nativeViewWithAlias.Columns.Length; column++)
                        {
                            // The alias is collected no matter which set form is chosen, with the
                            // dimension name filling both of the first two placeholders.
                            if (!string.IsNullOrEmpty(nativeViewWithAlias.Columns[column].Subset.Alias))
                            {
                                aliases.Add(string.Format(Localization.Messages.MdxAliasEntry(), nativeViewWithAlias.Columns[column].Subset.Hierarchy.Dimension.Name, nativeViewWithAlias.Columns[column].Subset.Hierarchy.Dimension.Name, nativeViewWithAlias.Columns[column].Subset.Alias));
                            }

                            if (!string.IsNullOrEmpty(nativeViewWithAlias.Columns[column].Subset.Name))
                            {
                                sbWithAlias.AppendFormat(Localization.Messages.MdxSubsetName(), nativeViewWithAlias.Columns[column].Subset.Hierarchy.Dimension.Name, nativeViewWithAlias.Columns[column].Subset.Name);
                            }
                            else if (string.IsNullOrEmpty(nativeViewWithAlias.Columns[column].Subset.Expression))
                            {
                                // Builds a set literal from the subset's elements, with one
                                // MdxSubsetDynamicElement fragment per element.
                                StringBuilder sbAlias = new StringBuilder();
                                sbAlias.Append(Localization.Messages.MdxSubsetDynamicStart());
                                for (var alias = 0; alias < nativeViewWithAlias.Columns[column].Subset.Elements.Length; alias++)
                                {
                                    sbAlias.AppendFormat(Localization.Messages.MdxSubsetDynamicElement(), nativeViewWithAlias.Columns[column].Subset.Hierarchy.Dimension.Name, nativeViewWithAlias.Columns[column].Subset.Elements[alias].Name);
                                }

                                // Removes the last character of the final element fragment before
                                // the set is closed. For elements A and B the result is the start
                                // fragment, A's fragment, B's fragment minus its last character,
                                // and then the end fragment.
                                sbAlias.Remove(sbAlias.Length - 1, 1);
                                sbAlias.Append(Localization.Messages.MdxSubsetDynamicEnd());

                                sbWithAlias.Append(sbAlias.ToString());
                            }
                            else
                            {
                                sbWithAlias.AppendFormat(Localization.Messages.MdxSubsetExpressionEntry(), nativeViewWithAlias.Columns[column].Subset.Expression);
                            }
                            sbWithAlias.Append(Localization.Messages.MdxCrossJoin());
                        }

                        // Removes one character from the MdxCrossJoin fragment appended after the
                        // last column, before the row axis starts.
                        sbWithAlias.Remove(sbWithAlias.Length - 1, 1);
                        sbWithAlias.Append(Localization.Messages.MdxRowStart());

                        if (nativeViewWithAlias.SuppressEmptyRows)
                        {
                            sbWithAlias.Append(Localization.Messages.MdxSuppressEmptyOn());
                        }

                        // Rows use the same three-way choice and alias collection as columns.
                        for (var row = 0; row < nativeViewWithAlias.Rows.Length; row++)
                        {
                            if (!string.IsNullOrEmpty(nativeViewWithAlias.Rows[row].Subset.Alias))
                            {
                                aliases.Add(string.Format(Localization.Messages.MdxAliasEntry(), nativeViewWithAlias.Rows[row].Subset.Hierarchy.Dimension.Name, nativeViewWithAlias.Rows[row].Subset.Hierarchy.Dimension.Name, nativeViewWithAlias.Rows[row].Subset.Alias));
                            }

                            if (!string.IsNullOrEmpty(nativeViewWithAlias.Rows[row].Subset.Name))
                            {
                                sbWithAlias.AppendFormat(Localization.Messages.MdxSubsetName(), nativeViewWithAlias.Rows[row].Subset.Hierarchy.Dimension.Name, nativeViewWithAlias.Rows[row].Subset.Name);
                            }
                            else if (string.IsNullOrEmpty(nativeViewWithAlias.Rows[row].Subset.Expression))
                            {
                                StringBuilder sbAlias = new StringBuilder();
                                sbAlias.Append(Localization.Messages.MdxSubsetDynamicStart());
                                for (var alias = 0; alias < nativeViewWithAlias.Rows[row].Subset.Elements.Length; alias++)
                                {
                                    sbAlias.AppendFormat(Localization.Messages.MdxSubsetDynamicElement(), nativeViewWithAlias.Rows[row].Subset.Hierarchy.Dimension.Name, nativeViewWithAlias.Rows[row].Subset.Elements[alias].Name);
                                }

                                sbAlias.Remove(sbAlias.Length - 1, 1);
                                sbAlias.Append(Localization.Messages.MdxSubsetDynamicEnd());

                                sbWithAlias.Append(sbAlias.ToString());
                            }
                            else
                            {
                                sbWithAlias.AppendFormat(Localization.Messages.MdxSubsetExpressionEntry(), nativeViewWithAlias.Rows[row].Subset.Expression);
                            }
                            sbWithAlias.Append(Localization.Messages.MdxCrossJoin());
                        }

                        // Same one-character trim after the last row set, before the cube name is
                        // added.
                        sbWithAlias.Remove(sbWithAlias.Length - 1, 1);

                        sbWithAlias.AppendFormat(Localization.Messages.MdxCubeEnd(), cubeName);

                        // Titles are optional, and a null or empty array adds nothing. Each title
                        // adds only its selected element, not its whole subset.
                        if (nativeViewWithAlias.Titles != null && nativeViewWithAlias.Titles.Length > 0)
                        {
                            sbWithAlias.Append(Localization.Messages.MdxTitleStart());

                            for (var title = 0; title < nativeViewWithAlias.Titles.Length; title++)
                            {
                                sbWithAlias.AppendFormat(Localization.Messages.MdxSubsetDynamicElement(), nativeViewWithAlias.Titles[title].Subset.Hierarchy.Dimension.Name, nativeViewWithAlias.Titles[title].Selected.Name);
                            }

                            sbWithAlias.Remove(sbWithAlias.Length - 1, 1);
                            sbWithAlias.Append(Localization.Messages.MdxTitleEnd());
                        }

                        mdx = sbWithAlias.ToString();
                    }
                    else if (view.Type == Localization.Messages.CubeType())
                    {
                        // Cube views already carry MDX, so only the aliases have to be taken from
                        // ViewMeta.Aliases.
                        if (view.ViewMeta != null && view.ViewMeta.Aliases != null)
                        {
                            Regex regexAliasName = new Regex(Localization.Messages.MdxAliasPattern(), RegexOptions.IgnoreCase);
                            foreach (var aliasResult in view.ViewMeta.Aliases)
                            {
                                var matchAliasName = regexAliasName.Match(aliasResult.Key);
                                // A count of 3 means the whole match plus exactly two capture
                                // groups. These fill the first two placeholders that native views
                                // fill with the repeated dimension name, and the dictionary value
                                // fills the third. Keys that do not match are skipped.
                                if (matchAliasName.Success && matchAliasName.Groups.Count == 3)
                                {
                                    aliases.Add(string.Format(Localization.Messages.MdxAliasEntry(), matchAliasName.Groups[1].Value, matchAliasName.Groups[2].Value, aliasResult.Value));
                                }
                            }
                        }

                        mdx = view.MDX;
                    }
                    else
                    {
                        // Any other view type is reported as unsupported together with its type
                        // name, and nothing is written to the sheet.
                        Helper.EnableExcelEvents(application);
                        Error(Localization.Messages.AddInNotSupported(), view.Type);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Helper.EnableExcelEvents(application);
                    Error(ex, Localization.Messages.AddInError());
                    return;
                }

                try
                {
                // For a target at C5 the layout is: MDX in C5, aliases from C6 rightward, the
                // format block in C7:D13, rows 5 to 14 hidden, and the formula in C15.
                int row1 = target.Row;
                int column1 = target.Column;

                int row2 = row1;
                int column2 = column1;

                // row4 keeps the first hidden row, while row2 is reused below as a cursor for the
                // format block and then for the formula row.
                int row3 = row2 + rows - 1;

                int row4 = row3;

                Range cellStart = sheet.Cells[row3, column2];
                cellStart.Value2 = mdx;

                string aliasAddress = Localization.Messages.EmptyText();

                // When there are no aliases, aliasAddress stays EmptyText and is still passed into
                // the formula.
                if (aliases.Count > 0)
                {
                    int aliasRow = row3 + 1;
                    // One row with one column per alias, filled in a single assignment from a
                    // one-row 2-D array.
                    Range aliasRange = sheet.Range[sheet.Cells[aliasRow, column2], sheet.Cells[aliasRow, column2 + aliases.Count - 1]];
                    string[,] aliasValues = new string[1, aliases.Count];

                    for (int alias = 0; alias < aliases.Count; alias++)
                    {
                        aliasValues[0, alias] = aliases[alias];
                    }

                    aliasRange.Value2 = aliasValues;
                    aliasAddress = aliasRange.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                }

                row2 = row3 + 2;
                // A 7-row by 2-column block starting two rows below the MDX, so the alias row sits
                // between them.
                Range headerRange = sheet.Range[sheet.Cells[row2, column2], sheet.Cells[row2 + 6, column2 + 1]];

                // Row 1 column 2 holds the header, and column 1 rows 2 to 7 hold six labels.
                headerRange[1, 2].Value = Localization.Messages.FormatHeader();
                headerRange[2, 1].Value = Localization.Messages.FormatLabel1();
                headerRange[3, 1].Value = Localization.Messages.FormatLabel2();
                headerRange[4, 1].Value = Localization.Messages.FormatLabel3();
                headerRange[5, 1].Value = Localization.Messages.FormatLabel4();
                headerRange[6, 1].Value = Localization.Messages.FormatLabel5();
                headerRange[7, 1].Value = Localization.Messages.FormatLabel6();

                // Each label row gets the same fixed sample value in column 2.
                headerRange[2, 2].Value = 123456.78;
                headerRange[3, 2].Value = 123456.78;
                headerRange[4, 2].Value = 123456.78;
                headerRange[5, 2].Value = 123456.78;
                headerRange[6, 2].Value = 123456.78;
                headerRange[7, 2].Value = 123456.78;

                // Label cells are shaded from darker to lighter down the column. The header cell
                // uses the first label's shade, and the sample cells are light grey.
                headerRange[2, 1].Interior.Color = ColorTranslator.ToOle(Color.FromArgb(252, 201, 30));
                headerRange[3, 1].Interior.Color = ColorTranslator.ToOle(Color.FromArgb(252, 206, 58));
                headerRange[4, 1].Interior.Color = ColorTranslator.ToOle(Color.FromArgb(253, 214, 89));
                headerRange[5, 1].Interior.Color = ColorTranslator.ToOle(Color.FromArgb(253, 225, 135));
                headerRange[6, 1].Interior.Color = ColorTranslator.ToOle(Color.FromArgb(254, 234, 172));
                headerRange[7, 1].Interior.Color = ColorTranslator.ToOle(Color.FromArgb(254, 243, 206));
                headerRange[1, 2].Interior.Color = ColorTranslator.ToOle(Color.FromArgb(252, 201, 30));
                headerRange[2, 2].Interior.Color = ColorTranslator.ToOle(Color.FromArgb(242, 242, 242));
                headerRange[3, 2].Interior.Color = ColorTranslator.ToOle(Color.FromArgb(242, 242, 242));
                headerRange[4, 2].Interior.Color = ColorTranslator.ToOle(Color.FromArgb(242, 242, 242));
                headerRange[5, 2].Interior.Color = ColorTranslator.ToOle(Color.FromArgb(242, 242, 242));
                headerRange[6, 2].Interior.Color = ColorTranslator.ToOle(Color.FromArgb(242, 242, 242));
                headerRange[7, 2].Interior.Color = ColorTranslator.ToOle(Color.FromArgb(242, 242, 242));

                // All six sample cells receive the same FormatNumber format.
                headerRange[2, 2].NumberFormat = Localization.Messages.FormatNumber();
                headerRange[3, 2].NumberFormat = Localization.Messages.FormatNumber();
                headerRange[4, 2].NumberFormat = Localization.Messages.FormatNumber();
                headerRange[5, 2].NumberFormat = Localization.Messages.FormatNumber();
                headerRange[6, 2].NumberFormat = Localization.Messages.FormatNumber();
                headerRange[7, 2].NumberFormat = Localization.Messages.FormatNumber();

                var queryText = new StringBuilder();
                // The placeholders, in order, are referenceName, instanceName, the MDX cell
                // address, the alias address and the format block address. The addresses are
                // A1-style and absolute, since the absolute arguments default to true when
                // omitted.
                queryText.AppendFormat(Localization.Messages.QueryWithAlias()
                    , referenceName
                    , instanceName
                    , cellStart.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing)
                    , aliasAddress
                    , headerRange.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing));

                // The formula cell sits ten rows below the MDX, and every row from the MDX row to
                // the row just above the formula is hidden. With the target at row 5 the range is
                // 5 to 14 and the formula goes in row 15.
                row2 = row3 + 10;
                int lastHiddenRow = row2 - 1;
                string hiddenRows = string.Format(Localization.Messages.RowsAddressFormat(), row4, lastHiddenRow);

                sheet.Rows[hiddenRows].Hidden = true;
                try
                {
                    // If adding the name fails, the error is reported with referenceName, events
                    // are re-enabled and the method returns before the formula is written or the
                    // sheet is rebuilt.
                    sheet.Names.Add(Localization.Messages.HiddenRowsReference() + referenceName, sheet.Rows[hiddenRows]);
                }
                catch (Exception ex)
                {
                    AddIn.Error(ex, Localization.Messages.HiddenRowsReferenceError(), referenceName);
                    Helper.EnableExcelEvents(application);
                    return;
                }

                Range cellHeader = sheet.Cells[row2, column2];
                // Set through Formula rather than Value2 so that Excel treats the text as a
                // formula.
                cellHeader.Formula = queryText.ToString();

                try
                {
                    // The same failure pattern applies here, but the formula has already been
                    // written by this point.
                    sheet.Names.Add(Localization.Messages.AddReference() + referenceName, cellHeader, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                }
                catch (Exception ex)
                {
                    AddIn.Error(ex, Localization.Messages.AddReferenceError(), referenceName);
                    Helper.EnableExcelEvents(application);
                    return;
                }

                }
                catch
                {
                    // Any other exception during layout re-enables events and is rethrown, whereas
                    // the first block reports such errors and returns.
                    Helper.EnableExcelEvents(application);
                    throw;
                }

                Helper.EnableExcelEvents(application);

                // Runs only after a full, successful layout, because every early return skips it.
                Commands.RebuildSheet();
            }
        }
    }
}
