/*
 * Places a query-driven form on an Excel sheet, fills it from the planning server and can take it
 * back out again. Render either adds a new sheet or uses the active cell, checks that the planned
 * layout fits and writes it. It then records where the form lives in Arguments, and IsRendered and
 * Undo later read those same fields. LoadViewAsync turns a JSON request into an MdxQuery by
 * matching axis and title specs against the cube's dimensions. CompareQueriesAsync rewrites source
 * sets that hold a single member, and the small nested classes carry per-item state for
 * lambda-style predicates and callbacks.
 */
using Pelbedex.TM1.API;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Messages = Localization.Messages;
using Tuple = System.Tuple;

namespace Pelbedex.TM1.AI.Tools.MdxForm
{
    public static partial class MdxFormTools
    {
        private sealed partial class ExpectedNameMatcher
        {
            /// <summary>
            /// Returns null on success and a message on failure. Arguments.ShowHeaders doubles as
            /// the flag that this call created the sheet, and ShowTitles as the flag that the
            /// layout write began. The catch block reads both to decide how much to tear down.
            /// </summary>
            internal string Render()
            {
                Application application = ExcelApplication();
                Workbook workbook = application.ActiveWorkbook;
                // With no active workbook there is nowhere to place the form, so this returns
                // before any sheet is touched.
                if (workbook == null)
                {
                    return Messages.aNG();
                }

                Worksheet sheet = null;
                try
                {
                    int row;
                    int column;
                    // When Label equals Messages.aNg(), the form gets a fresh sheet placed after
                    // the active one; any other label anchors the form at the active cell.
                    if (Label == Messages.aNg())
                    {
                        // Existing sheet names are collected first so that SheetName can choose a
                        // name that does not collide with them.
                        List<string> sheetNames = new List<string>();
                        foreach (dynamic existing in workbook.Sheets)
                        {
                            sheetNames.Add(existing.Name);
                        }

                        sheet = (Worksheet)workbook.Worksheets.Add(After: application.ActiveSheet);
                        // This is set before the sheet is named, so a failure in SheetName still
                        // reaches the catch block with the flag set, and the half-made sheet is
                        // deleted.
                        Arguments.ShowHeaders = true;
                        sheet.Name = MdxFormBuilder.SheetName(Description, sheetNames);
                        // A new sheet always starts the form at B2, leaving the first row and
                        // first column empty.
                        row = 2;
                        column = 2;
                    }
                    else
                    {
                        sheet = application.ActiveSheet as Worksheet;
                        Range activeCell = application.ActiveCell;
                        if (sheet == null || activeCell == null)
                        {
                            return Messages.aOT();
                        }

                        row = activeCell.Row;
                        column = activeCell.Column;
                    }

                    MdxFormLayout layout = MdxFormBuilder.Plan(row, column, Depth);
                    // A placement error leaves the active sheet untouched, but a sheet this call
                    // created is removed so that no empty sheet is left behind.
                    string error = MdxFormBuilder.PlacementError(sheet, layout, EndIndex);
                    if (error != null)
                    {
                        if (Arguments.ShowHeaders)
                        {
                            MdxFormBuilder.DeleteSheet(sheet);
                        }

                        return error;
                    }

                    // The workbook name, sheet name, layout, id and formula cell stored here are
                    // the only record IsRendered and Undo use to find the form again.
                    Arguments.CubeName = workbook.Name;
                    Arguments.ViewName = sheet.Name;
                    Arguments.Layout = layout;
                    // The id comes from the ids already in the workbook, so two forms in one
                    // workbook never receive the same label from this path.
                    Arguments.Label = MdxFormBuilder.NextId(MdxFormLocator.WorkbookIds(workbook));
                    // The formula cell's relative A1 address: for example FormulaRow 3 and Column
                    // 2 give "B3", with no dollar signs.
                    Arguments.Caption = ((Range)sheet.Cells[layout.FormulaRow, layout.Column]).get_Address(false, false, XlReferenceStyle.xlA1);
                    // This is set just before WriteLayout, so if the write throws partway through,
                    // the catch block undoes the partial layout on a sheet the form shares.
                    Arguments.ShowTitles = true;
                    MdxFormBuilder.WriteLayout(sheet, layout, Arguments.Label, Instance.Name, Key, Items, Query);
                    MdxFormSink.Rebuild(application, Arguments.CubeName, Arguments.ViewName);
                    return null;
                }
                catch (Exception exception)
                {
                    // The cleanup has its own try block so that a second failure cannot hide the
                    // original exception message returned below.
                    try
                    {
                        if (Arguments.ShowHeaders && sheet != null)
                        {
                            MdxFormBuilder.DeleteSheet(sheet);
                        }
                        else if (Arguments.ShowTitles && sheet != null)
                        {
                            MdxFormBuilder.Undo(sheet, Arguments.Layout, Arguments.Label, Items.Count);
                        }
                    }
                    catch
                    {
                        // Cleanup is best effort.
                    }

                    return string.Concat(Messages.aOt(), exception.Message);
                }
            }

            internal bool IsRendered()
            {
                // This passes zero row and column offsets with the stored caption, so the check is
                // anchored at the form's own formula cell.
                return MdxFormSink.IsRendered(ExcelApplication(), Arguments.CubeName, Arguments.ViewName, Arguments.Label, Arguments.Caption, 0L, 0L);
            }

            internal bool Undo()
            {
                // The sheet is found again by the stored workbook and sheet names, so renaming
                // either one after rendering breaks this lookup.
                Worksheet sheet = (Worksheet)MdxFormSink.Workbook(ExcelApplication(), Arguments.CubeName).Worksheets[Arguments.ViewName];
                // A sheet the form created is deleted outright; on a shared sheet only the form's
                // cells are undone, sized by Items.Count.
                if (Arguments.ShowHeaders)
                {
                    MdxFormBuilder.DeleteSheet(sheet);
                }
                else
                {
                    MdxFormBuilder.Undo(sheet, Arguments.Layout, Arguments.Label, Items.Count);
                }

                return true;
            }
        }

        private sealed class DimensionLookup
        {
            public JObject Spec;

            internal bool MatchesDimension(string name)
            {
                // Compares the spec's name entry with a cube dimension name, ignoring case, so
                // "region" in a request matches a dimension named "Region".
                return EqualsIgnoreCase(name, (string)Spec[Messages.wc()]);
            }
        }

        private sealed class HierarchyLookup
        {
            public JObject Spec;

            internal bool MatchesHierarchy(string name)
            {
                return EqualsIgnoreCase(name, (string)Spec[Messages.wc()]);
            }
        }

        private sealed class HierarchyKey
        {
            public string Dimension;
            public string Hierarchy;

            internal string BuildMemberName(string element)
            {
                return MdxText.Member(Dimension, Hierarchy, element);
            }
        }

        private sealed class CubeLookup
        {
            public string Name;
            public Instance Connection;

            internal bool MatchesName(string name)
            {
                return EqualsIgnoreCase(name, Name);
            }

            /// <summary>
            /// Builds a partial description under the dimension name. It always holds the name; the
            /// size and default member are added only when their server calls succeed. The
            /// dimension name is also passed as the hierarchy name.
            /// </summary>
            internal async Task<JObject> LoadHierarchyInfoAsync(string dimension)
            {
                JObject info = new JObject();
                info[Messages.wc()] = dimension;
                try
                {
                    int size = await Connection.GetHierarchySize(dimension, dimension);
                    info[Messages.qD()] = size;
                }
                catch
                {
                    // Optional detail; left out when unavailable.
                }

                try
                {
                    API.Member member = await Connection.GetDefaultHierarchyMember(dimension, dimension);
                    // A member with an empty name is treated the same as no default member, and
                    // the key is left out.
                    if ((object)member != null && !string.IsNullOrEmpty(member.Name))
                    {
                        info[Messages.arP()] = member.Name;
                    }
                }
                catch
                {
                    // Optional detail; left out when unavailable.
                }

                return info;
            }
        }

        private sealed class SinkWriter
        {
            public CheckOutcome Target;
            public MdxQuery Query;
            public SinkSnapshot[] Snapshots;

            /// <summary>
            /// The snapshot is stored even when the write fails, so whoever holds the same array
            /// can still restore the sheet. The rebuild runs only after a successful write.
            /// </summary>
            internal string WriteAndRebuild()
            {
                SinkSnapshot snapshot;
                string error = MdxFormSink.Write(ExcelApplication(), Target.FormRef, Target.Query(), Query, out snapshot);
                Snapshots[0] = snapshot;
                if (error == null)
                {
                    MdxFormSink.Rebuild(ExcelApplication(), Target.FormRef.WorkbookName, Target.FormRef.SheetName);
                }

                return error;
            }
        }

        private sealed class SliceValidationState
        {
            public MdxFormRef Reference;
            public SinkSnapshot Snapshot;
            public long RowOffset;
            public long ColumnOffset;
            public string Summary;
            public string Message { get { return Summary; } set { Summary = value; } }

            internal bool IsRenderedRef()
            {
                // Unlike the form-level check, this one passes the snapshot's active cell and
                // explicit offsets, so it checks a position relative to where the write happened.
                return MdxFormSink.IsRendered(ExcelApplication(), Reference.WorkbookName, Reference.SheetName, Reference.Id, Snapshot.ActiveCell, RowOffset, ColumnOffset);
            }

            /// <summary>
            /// Always returns true; the flag is a fixed value and does not report whether the push
            /// worked.
            /// </summary>
            internal bool PushUndo()
            {
                MdxFormUndo.Push(ExcelApplication(), Reference, Snapshot, Summary);
                return true;
            }

            internal bool RestoreSnapshot()
            {
                MdxFormSink.Restore(ExcelApplication(), Snapshot, true);
                return true;
            }
        }

        private sealed class FormInput
        {
            public string Hierarchy;

            internal Tuple<string, string> MakeKey(MdxFactor factor)
            {
                return Tuple.Create(factor.Dimension, Hierarchy);
            }
        }

        private sealed class ElementMatcher
        {
            public string ElementName;

            /// <summary>
            /// A null element never matches. Otherwise the element matches on its own name or on
            /// any attribute value, ignoring case. With no attribute map, only the name is tried.
            /// </summary>
            internal bool MatchesElement(Element element)
            {
                if ((object)element == null)
                {
                    return false;
                }

                if (EqualsIgnoreCase(element.Name, ElementName))
                {
                    return true;
                }

                if (element.Attributes != null)
                {
                    return ((IEnumerable<string>)element.Attributes.Values).Any(MatchesName);
                }

                return false;
            }

            internal bool MatchesName(string name)
            {
                return EqualsIgnoreCase(name, ElementName);
            }
        }

        private sealed class NameMatcher2
        {
            public string ExpectedName;

            internal bool MatchesExpected(string name)
            {
                return EqualsIgnoreCase(name, ExpectedName);
            }
        }

        private sealed class InstanceFilter
        {
            public string Filter;

            internal bool MatchesInstanceName(Instance instance)
            {
                // The filter is trimmed on each call and the instance name is not, so a filter of
                // " Prod " matches an instance named "prod" but not " prod".
                return EqualsIgnoreCase(instance.Name, Filter.Trim());
            }
        }

        /// <summary>
        /// Failures are reported through result.Result and the method returns at the first one.
        /// Success leaves Result null and sets result.Query. The two axes and the title specs share
        /// one seen-dimensions set, so a dimension may appear only once across the whole view.
        /// </summary>
        internal static async Task<BuildResult> LoadViewAsync(Instance server, string cube, JObject request)
        {
            BuildResult result = new BuildResult();
            string[] cubeDimensions;
            try
            {
                cubeDimensions = server.CubeDimensions(cube);
            }
            catch (Exception exception)
            {
                result.Result = ToolResult.Fail(Messages.aOU() + cube + Messages.cd() + MdxTm1.Message(exception));
                return result;
            }

            MdxQuery query = new MdxQuery { Cube = cube };
            // A non-empty flag is on only for a JSON boolean true; a string "true", a number or a
            // missing key all leave it off.
            query.NonEmptyRows = request[Messages.aOu()] != null && request[Messages.aOu()].Type == JTokenType.Boolean && (bool)request[Messages.aOu()];
            query.NonEmptyColumns = request[Messages.aOV()] != null && request[Messages.aOV()].Type == JTokenType.Boolean && (bool)request[Messages.aOV()];
            HashSet<string> seenDimensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The first axis name feeds query.Columns and the second feeds query.Rows, as the
            // ternary below selects.
            string[] axisNames = { Messages.Vf(), Messages.Uw() };
            foreach (string axisName in axisNames)
            {
                // A missing axis, or one that is not an array, counts as empty. Array items that
                // are not objects are skipped without an error.
                JArray specs = request[axisName] as JArray ?? new JArray();
                foreach (JObject spec in specs.OfType<JObject>())
                {
                    DimensionLookup lookup = new DimensionLookup { Spec = spec };
                    string dimension = cubeDimensions.FirstOrDefault(lookup.MatchesDimension);
                    if (dimension == null)
                    {
                        result.Result = ToolResult.Fail(Messages.gC() + (string)spec[Messages.wc()] + Messages.aOv() + cube + Messages.aOW() + string.Join(Messages.CX(), cubeDimensions) + Messages.Io());
                        return result;
                    }

                    // The set ignores case, so specs naming "Region" and "region" on different
                    // axes fail here as duplicates.
                    if (!seenDimensions.Add(dimension))
                    {
                        result.Result = ToolResult.Fail(dimension + Messages.aOw());
                        return result;
                    }

                    // A blank hierarchy entry falls back to the dimension name; a given one is
                    // trimmed.
                    string hierarchy = string.IsNullOrWhiteSpace((string)spec[Messages.wD()]) ? dimension : ((string)spec[Messages.wD()]).Trim();
                    string set = await ResolveMdxAsync(server, dimension, hierarchy, spec, result);
                    // ResolveMdxAsync reports failure by filling result.Result rather than by
                    // throwing, so this check is what stops the loop.
                    if (result.Result != null)
                    {
                        return result;
                    }

                    string note = (string)spec[Messages.aOX()];
                    if (!string.IsNullOrWhiteSpace(note))
                    {
                        result.Notes().Add(dimension + Messages.DJ() + hierarchy + Messages.DJ() + note.Trim());
                    }

                    (axisName == Messages.Vf() ? query.Columns : query.Rows).Add(new MdxFactor { Dimension = dimension, Hierarchy = hierarchy, Set = set });
                }
            }

            // Both axes need at least one factor. A view with only rows or only columns is
            // rejected before any title specs are resolved.
            if (query.Columns.Count == 0 || query.Rows.Count == 0)
            {
                result.Result = ToolResult.Fail(Messages.aOx());
                return result;
            }

            JArray headerSpecs = request[Messages.UK()] as JArray ?? new JArray();
            foreach (JObject spec in headerSpecs.OfType<JObject>())
            {
                HierarchyLookup lookup = new HierarchyLookup { Spec = spec };
                string dimension = cubeDimensions.FirstOrDefault(lookup.MatchesHierarchy);
                if (dimension == null)
                {
                    result.Result = ToolResult.Fail(Messages.gC() + (string)spec[Messages.wc()] + Messages.aOv() + cube + Messages.Io());
                    return result;
                }

                if (!seenDimensions.Add(dimension))
                {
                    result.Result = ToolResult.Fail(dimension + Messages.aOw());
                    return result;
                }

                string hierarchy = string.IsNullOrWhiteSpace((string)spec[Messages.wD()]) ? dimension : ((string)spec[Messages.wD()]).Trim();
                // Each title spec is resolved as a one-factor query over the fixed set from
                // Messages.pY(), with the spec's element or Messages.Z() when none is given. The
                // first resolved element becomes the title member.
                DimensionLookupState lookupState = await BuildQueryAsync(
                    server,
                    new List<MdxFactor> { new MdxFactor { Dimension = dimension, Hierarchy = hierarchy, Set = Messages.pY() } },
                    new List<string> { (string)spec[Messages.RW()] ?? Messages.Z() },
                    Messages.WJ());
                if (lookupState.Result != null)
                {
                    result.Result = lookupState.Result;
                    return result;
                }

                query.Headers.Add(new MdxHeader { Dimension = dimension, Hierarchy = hierarchy, Element = lookupState.Elements()[0] });
            }

            result.Query = query;
            return result;
        }

        /// <summary>
        /// This changes Set in place on the source factors and returns the statement after its
        /// replacements. A factor qualifies only if its set has the Dq() prefix and the uy() suffix
        /// and no target factor's set matches it.
        /// </summary>
        private static async Task<string> CompareQueriesAsync(Instance connection, MdxQuery source, MdxQuery target, string statement)
        {
            foreach (MdxFactor factor in source.Rows.Concat(source.Columns))
            {
                SetExpression expression = new SetExpression { SetKey = factor.Set ?? Messages.Z() };
                if (!expression.SetKey.StartsWith(Messages.Dq())
                    || !expression.SetKey.EndsWith(Messages.uy(), StringComparison.OrdinalIgnoreCase)
                    || target.Rows.Concat(target.Columns).Any(expression.MatchesSet))
                {
                    continue;
                }

                // The body drops the first character and the suffix: for a 20-character key and a
                // 5-character suffix, Substring(1, 14) keeps characters 1 to 14.
                string setBody = expression.SetKey.Substring(1, expression.SetKey.Length - 1 - Messages.uy().Length);
                MdxCheckResult check = await MdxTm1.CheckAsync(connection, string.Concat(Messages.lv(), expression.SetKey, Messages.aOY(), MdxText.Bracket(source.Cube)));
                // A failed check yields no axis, so the set stays as it was instead of raising an
                // error.
                MdxAxisInfo axis = check.Error == null ? check.Axis(0) : null;
                // Only a set of exactly one member is rewritten. Then the body is repeated around
                // the Messages.CX() separator, and the statement gets the uZ() to aOZ()
                // replacement once per rewritten factor.
                if (axis != null && axis.Cardinality == 1L)
                {
                    factor.Set = string.Concat(Messages.Dq(), setBody, Messages.CX(), setBody, Messages.aOy());
                    statement = statement.Replace(Messages.uZ(), Messages.aOZ());
                }
            }

            return statement;
        }
    }
}
