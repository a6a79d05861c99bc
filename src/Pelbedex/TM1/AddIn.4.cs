/*
 * Turns a saved view into a query on the active sheet and sets it up as a report. WriteView first
 * builds the query text and a list of alias entries. For a native view it walks the column, row
 * and title subsets; otherwise it takes the view's stored query and parses its alias keys. It then
 * writes the query, the alias row, a 7-by-2 sample block, a formula and two workbook names
 * downward from the target cell, and rebuilds the sheet. Excel events stay off from the start
 * until every exit, and the small reflection helpers carry the late-bound property and method
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Pelbedex.TM1.API;
using Excel = Microsoft.Office.Interop.Excel;
using ExcelDna.Integration;

namespace Pelbedex.TM1
{
    public partial class AddIn
    {
        private sealed partial class ViewWriter
        {
            /// <summary>
            /// Relies on the writer's instanceName, cubeName, view, target and reportId being set
            /// before it is called. Every return path re-enables Excel events, and the sheet is
            /// rebuilt only when all steps succeed.
            /// </summary>
            internal void WriteView()
            {
                // With a single header row, mdxRow below equals the target row.
                int headerRows = 1;
                Excel.Application app = ExcelDnaUtil.Application as Excel.Application;
                // Events stay off while cells and names are written, so every early return below
                // turns them back on first.
                Helper.DisableExcelEvents(app);
                Excel.Worksheet sheet = app.ActiveSheet as Excel.Worksheet;
                // Each entry has three parts joined by the DJ separator, and the entries are later
                // written one per column.
                List<string> aliases = new List<string>();
                string mdx = Localization.Messages.Z();

                #region Build the query

                try
                {
                    Instance instance = Instances.Current[instanceName];

                    // Only two view types are handled; any other type is reported and nothing is
                    // written to the sheet.
                    if (view.Type == Localization.Messages.agc())
                    {
                        Task<NativeView> viewTask = instance.GetNativeView(cubeName, view.Name, view.Private);
                        // Wait blocks until the server answers, and a faulted task throws an
                        // AggregateException that the catch below reports.
                        viewTask.Wait();
                        NativeView nativeView = viewTask.Result;

                        StringBuilder query = new StringBuilder();
                        query.Append(Localization.Messages.lv());
                        // The same suppression fragment is used for columns here and for rows
                        // further down, each added only when its own flag is set.
                        if (nativeView.SuppressEmptyColumns)
                            query.Append(Localization.Messages.uH());

                        foreach (var axis in nativeView.Columns)
                        {
                            var subset = axis.Subset;
                            string dimensionName = subset.Hierarchy.Dimension.Name;

                            // For native views the dimension name fills both of the first two
                            // alias parts.
                            if (!string.IsNullOrEmpty(subset.Alias))
                                aliases.Add(dimensionName + Localization.Messages.DJ() + dimensionName + Localization.Messages.DJ() + subset.Alias);

                            // A named subset wins over everything; an explicit element list is
                            // used only when there is neither a name nor an expression.
                            if (!string.IsNullOrEmpty(subset.Name))
                            {
                                query.AppendFormat(Localization.Messages.agD(), dimensionName, subset.Name);
                            }
                            else if (string.IsNullOrEmpty(subset.Expression))
                            {
                                StringBuilder set = new StringBuilder();
                                set.Append(Localization.Messages.Dq());
                                foreach (var element in subset.Elements)
                                    set.AppendFormat(Localization.Messages.agd(), dimensionName, element.Name);
                                // Drops the single trailing separator left by the last element's
                                // formatted piece before the set is closed.
                                set.Remove(set.Length - 1, 1);
                                set.Append(Localization.Messages.Ds());
                                query.Append(set.ToString());
                            }
                            else
                            {
                                query.AppendFormat(Localization.Messages.agE(), subset.Expression);
                            }
                            query.Append(Localization.Messages.ah());
                        }
                        // Removes the one-character separator appended after the last axis, so two
                        // axes give "a,b" rather than "a,b,".
                        query.Remove(query.Length - 1, 1);

                        query.Append(Localization.Messages.afN());
                        if (nativeView.SuppressEmptyRows)
                            query.Append(Localization.Messages.uH());

                        // Mirrors the column loop exactly, including alias collection and the
                        // choice between a named subset, an element list and an expression.
                        foreach (var axis in nativeView.Rows)
                        {
                            var subset = axis.Subset;
                            string dimensionName = subset.Hierarchy.Dimension.Name;

                            if (!string.IsNullOrEmpty(subset.Alias))
                                aliases.Add(dimensionName + Localization.Messages.DJ() + dimensionName + Localization.Messages.DJ() + subset.Alias);

                            if (!string.IsNullOrEmpty(subset.Name))
                            {
                                query.AppendFormat(Localization.Messages.agD(), dimensionName, subset.Name);
                            }
                            else if (string.IsNullOrEmpty(subset.Expression))
                            {
                                StringBuilder set = new StringBuilder();
                                set.Append(Localization.Messages.Dq());
                                foreach (var element in subset.Elements)
                                    set.AppendFormat(Localization.Messages.agd(), dimensionName, element.Name);
                                set.Remove(set.Length - 1, 1);
                                set.Append(Localization.Messages.Ds());
                                query.Append(set.ToString());
                            }
                            else
                            {
                                query.AppendFormat(Localization.Messages.agE(), subset.Expression);
                            }
                            query.Append(Localization.Messages.ah());
                        }
                        query.Remove(query.Length - 1, 1);

                        query.AppendFormat(Localization.Messages.afn(), cubeName);

                        // Titles are added only when present, each pinned to its currently
                        // selected element with the same piece format as element lists.
                        if (nativeView.Titles != null && nativeView.Titles.Length != 0)
                        {
                            query.Append(Localization.Messages.lu());
                            foreach (var title in nativeView.Titles)
                                query.AppendFormat(Localization.Messages.agd(), title.Subset.Hierarchy.Dimension.Name, title.Selected.Name);
                            query.Remove(query.Length - 1, 1);
                            query.Append(Localization.Messages.da());
                        }

                        mdx = query.ToString();
                    }
                    else if (view.Type == Localization.Messages.mA())
                    {
                        if (view.ViewMeta != null && view.ViewMeta.Aliases != null)
                        {
                            // Matching ignores case, and any key that fails to match is skipped
                            // without an error.
                            Regex aliasKey = new Regex(Localization.Messages.age(), RegexOptions.IgnoreCase);
                            foreach (var alias in view.ViewMeta.Aliases)
                            {
                                Match match = aliasKey.Match(alias.Key);
                                // Three groups means the whole match plus the two captures that
                                // become the first two alias parts.
                                if (match.Success && match.Groups.Count == 3)
                                    aliases.Add(match.Groups[1].Value + Localization.Messages.DJ() + match.Groups[2].Value + Localization.Messages.DJ() + alias.Value);
                            }
                        }
                        mdx = view.MDX;
                    }
                    else
                    {
                        Helper.EnableExcelEvents(app);
                        AddIn.Error(Localization.Messages.agF(), new object[] { view.Type, view.Name, instanceName, cubeName });
                        return;
                    }
                }
                catch (Exception err)
                {
                    Helper.EnableExcelEvents(app);
                    // The null-conditional keeps error reporting from throwing again when the
                    // failure came from a missing view.
                    AddIn.Error(err, Localization.Messages.agf(), new object[] { view?.Name, instanceName, cubeName });
                    return;
                }

                #endregion

                #region Query and aliases

                try
                {
                int startRow = target.Row;
                int column = target.Column;
                int row = startRow;
                // Example: a target at C5 puts the query in C5, aliases in row 6, the sample block
                // in rows 7 to 13 and the formula in row 15.
                int mdxRow = row + headerRows - 1;
                int firstRow = mdxRow;

                Excel.Range mdxCell = sheet.Cells[mdxRow, column];
                mdxCell.Value2 = mdx;

                string aliasAddress = Localization.Messages.Z();
                if (aliases.Count > 0)
                {
                    int aliasRow = mdxRow + 1;
                    object aliasStart = sheet.Cells[aliasRow, column];
                    // The alias row is as wide as the list, so three aliases span columns C to E
                    // when starting at C.
                    object aliasEnd = sheet.Cells[aliasRow, column + aliases.Count - 1];
                    // The property is read late-bound, with the two corner cells passed as its
                    // index arguments.
                    Excel.Range aliasRange = (Excel.Range)GetProperty(sheet, Localization.Messages.cL(), aliasStart, aliasEnd);

                    // A 1-by-n two-dimensional array fills the whole alias row in a single
                    // assignment.
                    string[,] aliasValues = new string[1, aliases.Count];
                    for (int i = 0; i < aliases.Count; i++)
                        aliasValues[0, i] = aliases[i];

                    aliasRange.Value2 = aliasValues;
                    // Only the reference style is given, so Excel's defaults apply to the other
                    // Address arguments.
                    aliasAddress = aliasRange.Address[Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing];
                }

                #endregion

                #region Format sample

                // The block always starts two rows below the query, so the row between them is
                // reserved for aliases even when there are none.
                row = mdxRow + 2;
                object formatStart = sheet.Cells[row, column];
                // Row offset 6 and column offset 1 make the block 7 rows by 2 columns.
                object formatEnd = sheet.Cells[row + 6, column + 1];
                Excel.Range formatRange = (Excel.Range)GetProperty(sheet, Localization.Messages.cL(), formatStart, formatEnd);

                string[] labels = new[]
                {
                    Localization.Messages.WD(),
                    Localization.Messages.Wd(),
                    Localization.Messages.WE(),
                    Localization.Messages.We(),
                    Localization.Messages.WF(),
                    Localization.Messages.Wf()
                };

                // Indices are 1-based and relative to the block: row 1, column 2 is the header,
                // and rows 2 to 7 of column 1 hold the labels.
                SetProperty(formatRange[1, 2], Localization.Messages.Wb(), Localization.Messages.Wc());
                for (int i = 0; i < labels.Length; i++)
                    SetProperty(formatRange[i + 2, 1], Localization.Messages.Wb(), labels[i]);

                // Every value cell gets the same sample number, so only its formatting tells the
                // cells apart.
                for (int i = 2; i <= 7; i++)
                    SetProperty(formatRange[i, 2], Localization.Messages.Wb(), 123456.78);

                Color[] shades = new[]
                {
                    Color.FromArgb(252, 201, 30),
                    Color.FromArgb(252, 206, 58),
                    Color.FromArgb(253, 214, 89),
                    Color.FromArgb(253, 225, 135),
                    Color.FromArgb(254, 234, 172),
                    Color.FromArgb(254, 243, 206)
                };

                // Shade i goes on label row i+2, so the six labels get six different shades.
                for (int i = 0; i < shades.Length; i++)
                    SetInteriorColor(formatRange[i + 2, 1], shades[i]);

                // The header cell reuses the first shade.
                SetInteriorColor(formatRange[1, 2], Color.FromArgb(252, 201, 30));

                for (int i = 2; i <= 7; i++)
                    SetInteriorColor(formatRange[i, 2], Color.FromArgb(242, 242, 242));

                // Each of the six value cells gets the same WG value through the ael property.
                for (int i = 2; i <= 7; i++)
                    SetProperty(formatRange[i, 2], Localization.Messages.ael(), Localization.Messages.WG());

                #endregion

                #region Report formula and names

                StringBuilder formula = new StringBuilder();
                // Format placeholders 0 to 4 take the report id, instance, query cell, alias range
                // and sample block addresses, in that order.
                formula.AppendFormat(Localization.Messages.agH(), new object[]
                {
                    reportId,
                    instanceName,
                    mdxCell.Address[Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing],
                    aliasAddress,
                    formatRange.Address[Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing]
                });

                // The formula goes ten rows below the query; with the query in row 5, the flagged
                // and named rows are 5 to 14 and the formula sits in row 15.
                row = mdxRow + 10;
                int lastRow = row - 1;
                string rowsAddress = string.Format(Localization.Messages.adg(), firstRow, lastRow);

                object hiddenRows = sheet.Rows[rowsAddress];
                SetProperty(hiddenRows, Localization.Messages.vs(), true);

                try
                {
                    object namedRows = sheet.Rows[rowsAddress];
                    // If adding this name fails, the method returns before the formula is written,
                    // leaving the cells already filled in place.
                    InvokeMethod(sheet.Names, Localization.Messages.tC(), Localization.Messages.FE() + reportId, namedRows);
                }
                catch (Exception err)
                {
                    AddIn.Error(err, Localization.Messages.agh(), new object[] { reportId });
                    Helper.EnableExcelEvents(app);
                    return;
                }

                Excel.Range formulaCell = sheet.Cells[row, column];
                formulaCell.Formula = formula.ToString();

                try
                {
                    // A second name, with its own prefix and the same report id, points at the
                    // single formula cell.
                    sheet.Names.Add(Localization.Messages.KI() + reportId, formulaCell);
                }
                catch (Exception err)
                {
                    AddIn.Error(err, Localization.Messages.agI(), new object[] { reportId });
                    Helper.EnableExcelEvents(app);
                    return;
                }

                #endregion
                }
                catch
                {
                    Helper.EnableExcelEvents(app);
                    throw;
                }

                Helper.EnableExcelEvents(app);
                // Runs only after events are back on, and only when every earlier step has
                // succeeded.
                Commands.RebuildSheet();
            }

            private static object GetProperty(object target, string name, params object[] index)
            {
                // InvokeMember binds by name at run time, and the index arguments are passed as
                // the property's parameters.
                return target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, index);
            }

            private static void SetProperty(object target, string name, object value)
            {
                target.GetType().InvokeMember(name, BindingFlags.SetProperty, null, target, new[] { value });
            }

            private static void InvokeMethod(object target, string name, params object[] arguments)
            {
                target.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, target, arguments);
            }

            /// <summary>
            /// Reads the cell's agg property, then sets its agG property to the given color.
            /// </summary>
            private static void SetInteriorColor(object cell, Color color)
            {
                object interior = GetProperty(cell, Localization.Messages.agg());
                SetProperty(interior, Localization.Messages.agG(), ColorTranslator.ToOle(color));
            }
        }
    }
}
