/*
 * Applies structural edits to a parsed query and reports each outcome as a result object instead
 * of throwing. Every public edit first finds the dimension with Locate, which searches columns,
 * then rows, then headers by case-insensitive name. When the dimension is missing or in the wrong
 * place, the edit refuses with a readable message. Changes are made on the copy that Clone
 * returns, and a successful result carries that copy. A failure carries no query, and a no-op
 * carries the query as passed in. Summaries and errors are plain sentences that name the axis
 * through AxisName.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelbedex.TM1.AI.Tools.MdxForm
{
    /// <summary>
    /// Outcome of one edit. Fail sets only Error, so Query is null and Changed is false. Unchanged
    /// carries a query with Changed false, and Done carries the edited query with Changed true.
    /// Callers must test Error or Changed before using Query.
    /// </summary>
    public sealed class MdxEditResult
    {
        public MdxQuery Query { get; private set; }
        public string Summary { get; private set; }
        public string Error { get; private set; }
        public bool Changed { get; private set; }

        public static MdxEditResult Fail(string error)
        {
            return new MdxEditResult() { Error = error };
        }

        public static MdxEditResult Done(MdxQuery query, string summary)
        {
            return new MdxEditResult() { Query = query, Summary = summary, Changed = true };
        }

        public static MdxEditResult Unchanged(MdxQuery query, string summary)
        {
            return new MdxEditResult() { Query = query, Summary = summary };
        }
    }

    //   tab-structured MDX editing: column, row, and header assignments, and axis swaps.
    public static class MdxEdits
    {
        //   adds elements to the set at [dimension]'s factor
        public static MdxEditResult AddElements(
            MdxQuery query,
            string dimension,
            IList<string> elements,
            IList<string> order)
        {
            MdxAxis axis;
            int index;
            // RequireFactor refuses a dimension that is absent or only on headers, because a
            // header holds a single element rather than a set that could take more members.
            string problem = RequireFactor(query, dimension, out axis, out index);

            if (problem != null)
            {
                return MdxEditResult.Fail(problem);
            }

            MdxQuery edited = query.Clone();
            MdxFactor factor = edited.Axis(axis)[index];

            // AddMembers works on the current set text together with the factor's dimension and
            // hierarchy. The order list is passed through to it unchanged.
            string updated = MdxSetEditor.AddMembers(factor.Set, factor.Dimension, factor.Hierarchy, elements, order);

            // No change is detected by comparing the new set text with the old one trimmed,
            // reading a null set as empty. On a match the passed query comes back as Unchanged, so
            // adding elements already present is not an error.
            if (updated == (factor.Set ?? string.Empty).Trim())
            {
                return MdxEditResult.Unchanged(
                    query,
                    string.Join(", ", elements) + " already in " + AxisName(axis) + ", " + factor.Dimension + ".");
            }

            factor.Set = updated;

            return MdxEditResult.Done(
                edited,
                "Added " + string.Join(", ", elements) + " to " + AxisName(axis) + ", " + factor.Dimension + ".");
        }

        //   removes elements from the set at [dimension]'s factor
        public static MdxEditResult RemoveElements(MdxQuery query, string dimension, IList<string> elements)
        {
            MdxAxis axis;
            int index;
            string problem = RequireFactor(query, dimension, out axis, out index);

            if (problem != null)
            {
                return MdxEditResult.Fail(problem);
            }

            MdxQuery edited = query.Clone();
            MdxFactor factor = edited.Axis(axis)[index];

            List<string> missing;
            string updated = MdxSetEditor.RemoveMembers(
                factor.Set, factor.Dimension, factor.Hierarchy, elements, out missing);

            // Any element not found fails the whole edit, so nothing is removed even when the
            // other elements matched.
            if (missing.Count > 0)
            {
                return MdxEditResult.Fail(
                    string.Join(", ", missing) + ": not found in " + AxisName(axis) + ", " + factor.Dimension + ".");
            }

            // When ListedElements returns null, the emptiness check below is skipped and the
            // removal goes through. An empty list means the set would be left with nothing, which
            // is refused.
            List<string> remaining = MdxSetEditor.ListedElements(updated);

            if (remaining != null && remaining.Count == 0)
            {
                return MdxEditResult.Fail(
                    "Removing " + string.Join(", ", elements) + " would empty " + factor.Dimension + " on " + AxisName(axis)
                    + ". Use remove_from_axis to take " + factor.Dimension + " off the axis.");
            }

            factor.Set = updated;

            return MdxEditResult.Done(
                edited,
                "Removed " + string.Join(", ", elements) + " from " + AxisName(axis) + ", " + factor.Dimension + ".");
        }

        //   sets [element] as the dimension's headers assignment
        public static MdxEditResult SetHeader(MdxQuery query, string dimension, string hierarchy, string element)
        {
            MdxAxis axis;
            int index;

            // A dimension found on columns or rows is refused. One already on headers, or nowhere
            // on the query, falls through, so this method both updates and creates header
            // assignments.
            if (Locate(query, dimension, out axis, out index) && axis != MdxAxis.Headers)
            {
                return MdxEditResult.Fail(
                    dimension + " sits on " + AxisName(axis) + "; remove it from there before assigning a header.");
            }

            MdxQuery edited = query.Clone();
            int headerIndex = FindHeaderIndex(edited, dimension);

            if (headerIndex >= 0)
            {
                // Updating in place clears Clause so the new element alone defines the header. The
                // stored hierarchy stays unless a non-empty one is passed.
                edited.Headers[headerIndex].Element = element;
                edited.Headers[headerIndex].Clause = null;

                if (!string.IsNullOrEmpty(hierarchy))
                {
                    edited.Headers[headerIndex].Hierarchy = hierarchy;
                }

                return MdxEditResult.Done(
                    edited,
                    "Set header " + edited.Headers[headerIndex].Dimension + " = " + element + ".");
            }

            MdxHeader header = new MdxHeader();
            header.Dimension = dimension;
            // A new header given no hierarchy uses the dimension name as its hierarchy.
            header.Hierarchy = string.IsNullOrEmpty(hierarchy) ? dimension : hierarchy;
            header.Element = element;
            edited.Headers.Add(header);

            return MdxEditResult.Done(edited, "Added " + dimension + " to headers as " + element + ".");
        }

        //   removes a dimension's headers assignment
        public static MdxEditResult RemoveHeader(MdxQuery query, string dimension)
        {
            MdxQuery edited = query.Clone();
            int index = FindHeaderIndex(edited, dimension);

            if (index < 0)
            {
                return MdxEditResult.Fail(dimension + " has no header assignment.");
            }

            // The stored name is read before removal so the summary shows its own casing, since
            // the lookup ignores case.
            string dim = edited.Headers[index].Dimension;
            edited.Headers.RemoveAt(index);

            return MdxEditResult.Done(edited, "Removed " + dim + " from headers.");
        }

        //   moves a dimension between columns, rows and headers.
        //   A set moving to headers must be one element; that element is the assignment.
        //   A header moving to an axis keeps its element as a one-member set,
        //   or takes the given elements instead
        public static MdxEditResult Move(
            MdxQuery query,
            string dimension,
            string hierarchy,
            MdxAxis to,
            IList<string> elements,
            string headerElement)
        {
            MdxAxis axis;
            int index;
            bool located = Locate(query, dimension, out axis, out index);
            // Null and empty entries are dropped, so a list holding only empty strings behaves
            // like no elements at all.
            List<string> moving = elements == null
                ? new List<string>()
                : elements.Where(delegate (string e) { return !string.IsNullOrEmpty(e); }).ToList();
            MdxQuery edited = query.Clone();

            //   moving onto headers
            if (to == MdxAxis.Headers)
            {
                // For a dimension already on headers, the first element reassigns it through
                // SetHeader, which clones the passed query itself. In that case headerElement is
                // not used and any further elements are ignored.
                if (located && axis == MdxAxis.Headers)
                {
                    if (moving.Count <= 0)
                    {
                        return MdxEditResult.Fail(dimension + " has no assignment to move.");
                    }

                    return SetHeader(query, dimension, hierarchy, moving[0]);
                }

                //   the element comes from the set when there is one, else from the named element
                string element = moving.Count > 0 ? moving[0] : headerElement;

                // Only the first listed element becomes the header. For example, moving with
                // elements Jan and Feb gives a header of Jan; with no elements, headerElement is
                // used instead.
                if (string.IsNullOrEmpty(element))
                {
                    return MdxEditResult.Fail(
                        "Moving " + dimension + " to headers needs one element. Pass element, or provide a set.");
                }

                string dim = dimension;
                string hier = hierarchy;

                if (located)
                {
                    List<MdxFactor> from = edited.Axis(axis);

                    // A source axis holding only this factor is refused, so a move never leaves
                    // columns or rows empty.
                    if (from.Count == 1)
                    {
                        return MdxEditResult.Fail(
                            "The " + AxisName(axis) + " axis cannot be left empty by moving " + dimension
                            + ". Give another dimension something there first.");
                    }

                    // The stored dimension and hierarchy win over the arguments, so the header
                    // keeps the factor's casing and hierarchy. The hierarchy argument matters only
                    // for a dimension that was not on the query.
                    dim = from[index].Dimension;
                    hier = from[index].Hierarchy;

                    from.RemoveAt(index);
                }

                MdxHeader header = new MdxHeader();
                header.Dimension = dim;
                header.Hierarchy = string.IsNullOrEmpty(hier) ? dim : hier;
                header.Element = element;
                edited.Headers.Add(header);

                // The summary notes when the element came from headerElement rather than from the
                // elements list.
                string source = moving.Count > 0 ? string.Empty : " (from the given element)";

                return MdxEditResult.Done(
                    edited,
                    "Moved " + dim + " to headers as " + element + source + ".");
            }

            List<MdxFactor> destination = edited.Axis(to);

            //   already there
            if (located && axis == to)
            {
                // A dimension already on its target axis is refused rather than reordered.
                return MdxEditResult.Fail(dimension + " already sits on " + AxisName(to) + ".");
            }

            if (located && axis != MdxAxis.Headers)
            {
                List<MdxFactor> from = edited.Axis(axis);

                if (from.Count == 1)
                {
                    return MdxEditResult.Fail(
                        "The " + AxisName(axis) + " axis cannot be left empty by moving " + dimension
                        + ". Give another dimension something there first.");
                }

                // The factor object itself moves and is appended at the end of the destination.
                // Its set is replaced only when elements are given; otherwise its existing set
                // travels with it.
                MdxFactor factor = from[index];
                from.RemoveAt(index);

                if (moving.Count > 0)
                {
                    factor.Set = ListSet(factor.Dimension, factor.Hierarchy, moving);
                }

                string source = moving.Count > 0
                    ? " with " + string.Join(", ", moving)
                    : string.Empty;

                destination.Add(factor);

                return MdxEditResult.Done(
                    edited,
                    "Moved " + factor.Dimension + " to " + AxisName(to) + source + ".");
            }

            if (located)
            {
                //   moving off headers onto an axis needs an element set to keep
                MdxHeader header = edited.Headers[index];
                // The dimension is on headers here. The header is removed and a factor is built
                // from its dimension and hierarchy.
                edited.Headers.RemoveAt(index);

                MdxFactor replacement = new MdxFactor();
                replacement.Dimension = header.Dimension;
                replacement.Hierarchy = header.Hierarchy;

                string kept;

                if (moving.Count > 0)
                {
                    replacement.Set = ListSet(header.Dimension, header.Hierarchy, moving);

                    kept = " with " + string.Join(", ", moving);
                }
                else
                {
                    // With no elements given, the set is the header's own element as a one-member
                    // set written by MdxWriter.HeaderMember, so the axis holds the same single
                    // element the header held.
                    replacement.Set = "{" + MdxWriter.HeaderMember(header) + "}";

                    kept = " with " + header.Element + " as its set";
                }

                destination.Add(replacement);

                return MdxEditResult.Done(
                    edited,
                    "Moved " + header.Dimension + " to " + AxisName(to) + kept + ".");
            }

            //   a dimension not on the MDX yet
            string freshHierarchy = string.IsNullOrEmpty(hierarchy) ? dimension : hierarchy;

            // A dimension not yet on the query is named as its own hierarchy unless one is passed.
            // Its set is the listed elements, or all members of that hierarchy when none are
            // listed.
            MdxFactor fresh = new MdxFactor();
            fresh.Dimension = dimension;
            fresh.Hierarchy = freshHierarchy;

            if (moving.Count > 0)
            {
                fresh.Set = ListSet(dimension, freshHierarchy, moving);

                destination.Add(fresh);

                return MdxEditResult.Done(
                    edited,
                    "Moved " + dimension + " to " + AxisName(to) + " with " + string.Join(", ", moving) + ".");
            }

            fresh.Set = "{" + MdxText.Hierarchy(dimension, freshHierarchy) + ".members}";

            destination.Add(fresh);

            return MdxEditResult.Done(edited, "Moved " + dimension + " to " + AxisName(to) + " with all its members" + ".");
        }

        //   swaps two dimensions within or across axes and headers.
        //   The dimensions must differ. For a header move, [headerElement] is
        //   that dimension's new assignment
        public static MdxEditResult Swap(
            MdxQuery query,
            string dimensionA,
            string dimensionB,
            string headerElementA,
            string headerElementB)
        {
            MdxAxis axisA;
            MdxAxis axisB;
            int indexA;
            int indexB;

            if (!Locate(query, dimensionA, out axisA, out indexA))
            {
                // Each dimension must be found somewhere. The failure message lists every
                // dimension on the query so the caller can see valid names.
                return MdxEditResult.Fail(RequireFactor(query, dimensionA));
            }

            if (!Locate(query, dimensionB, out axisB, out indexB))
            {
                return MdxEditResult.Fail(RequireFactor(query, dimensionB));
            }

            // The same axis and index means both names resolved to one factor, for example two
            // names that differ only in case.
            if (axisA == axisB && indexA == indexB)
            {
                return MdxEditResult.Fail("Swap needs two different dimensions.");
            }

            if (axisA == MdxAxis.Headers && axisB == MdxAxis.Headers)
            {
                return MdxEditResult.Fail(
                    dimensionA + " and " + dimensionB + " both sit on headers; there is nothing to swap.");
            }

            MdxQuery edited = query.Clone();

            // With both on columns or rows, the two factor objects trade positions. This also
            // reorders two factors on the same axis.
            if (axisA != MdxAxis.Headers && axisB != MdxAxis.Headers)
            {
                MdxFactor factorA = edited.Axis(axisA)[indexA];
                MdxFactor factorB = edited.Axis(axisB)[indexB];

                edited.Axis(axisA)[indexA] = factorB;
                edited.Axis(axisB)[indexB] = factorA;

                return MdxEditResult.Done(
                    edited,
                    "Swapped " + factorA.Dimension + " to " + AxisName(axisB) + " and "
                    + factorB.Dimension + " to " + AxisName(axisA) + ".");
            }

            //   one of them sits on headers; put it onto the other's spot
            bool aOnHeaders = axisA == MdxAxis.Headers;

            // With one side on headers, the other side is the one that moves to headers, so its
            // own element argument is required. For example, if A is the header, B moves up and
            // headerElementB must be given.
            MdxAxis axis = aOnHeaders ? axisB : axisA;
            int factorIndex = aOnHeaders ? indexB : indexA;
            int headerIndex = aOnHeaders ? indexA : indexB;
            string newHeader = aOnHeaders ? headerElementB : headerElementA;

            MdxFactor moving = edited.Axis(axis)[factorIndex];

            if (string.IsNullOrEmpty(newHeader))
            {
                return MdxEditResult.Fail(
                    "Moving " + moving.Dimension + " to headers needs one element. Pass element, or provide a set.");
            }

            MdxHeader header = edited.Headers[headerIndex];

            // The axis spot gets the former header as a one-member set of its element. The header
            // slot gets a new header for the moved dimension, so a Clause on the old header is not
            // carried over.
            edited.Axis(axis)[factorIndex] = new MdxFactor
            {
                Dimension = header.Dimension,
                Hierarchy = header.Hierarchy,
                Set = "{" + MdxWriter.HeaderMember(header) + "}"
            };

            edited.Headers[headerIndex] = new MdxHeader
            {
                Dimension = moving.Dimension,
                Hierarchy = moving.Hierarchy,
                Element = newHeader
            };

            return MdxEditResult.Done(
                edited,
                "Swapped " + header.Dimension + " to " + AxisName(axis) + " with " + header.Element
                + " and " + moving.Dimension + " to headers as " + newHeader + ".");
        }

        //   exchanges columns and rows wholesale
        public static MdxEditResult SwapAxes(MdxQuery query)
        {
            MdxQuery edited = query.Clone();

            // The columns are copied out first, because Clear empties the very list whose contents
            // must end up on rows.
            List<MdxFactor> oldColumns = edited.Columns.ToList();
            edited.Columns.Clear();
            edited.Columns.AddRange(edited.Rows);

            edited.Rows.Clear();
            edited.Rows.AddRange(oldColumns);

            // The non-empty, bad-tuple and properties settings swap along with their axes, so each
            // group of factors keeps the settings it had.
            bool nonEmpty = edited.NonEmptyColumns;
            edited.NonEmptyColumns = edited.NonEmptyRows;
            edited.NonEmptyRows = nonEmpty;

            bool ignore = edited.IgnoreBadTuplesColumns;
            edited.IgnoreBadTuplesColumns = edited.IgnoreBadTuplesRows;
            edited.IgnoreBadTuplesRows = ignore;

            string properties = edited.ColumnsProperties;
            edited.ColumnsProperties = edited.RowsProperties;
            edited.RowsProperties = properties;

            return MdxEditResult.Done(edited, "Swapped columns and rows.");
        }

        //   --- location ---

        // columns, then rows, then headers
        public static bool Locate(MdxQuery query, string dimension, out MdxAxis axis, out int index)
        {
            // A dimension present in more than one place is reported where it is first found, in
            // the order columns, rows, headers. When it is found nowhere, axis is still set to
            // Headers and index is -1, so callers must check the return value before using either.
            index = FindFactor(query.Columns, dimension);

            if (index >= 0)
            {
                axis = MdxAxis.Columns;
                return true;
            }

            index = FindFactor(query.Rows, dimension);

            if (index >= 0)
            {
                axis = MdxAxis.Rows;
                return true;
            }

            index = FindHeaderIndex(query, dimension);
            axis = MdxAxis.Headers;

            return index >= 0;
        }

        public static string AxisName(MdxAxis axis)
        {
            // Any value other than Rows or Columns reads as headers.
            switch (axis)
            {
                case MdxAxis.Rows:
                    return "rows";

                case MdxAxis.Columns:
                    return "columns";

                default:
                    return "headers";
            }
        }

        public static string ListSet(string dimension, string hierarchy, IEnumerable<string> elements)
        {
            // Each element is written by MdxText.Member, and the results are joined with ", "
            // inside braces. For example, Jan and Feb give two members in one brace pair, and an
            // empty list gives {}.
            return "{" + string.Join(
                ", ",
                elements.Select(delegate (string e) { return MdxText.Member(dimension, hierarchy, e); })) + "}";
        }

        //   a dimension sitting on headers does not count as a usable factor
        private static string RequireFactor(MdxQuery query, string dimension, out MdxAxis axis, out int index)
        {
            // Returns null only when the dimension sits on columns or rows; otherwise it returns
            // the message to report.
            if (!Locate(query, dimension, out axis, out index))
            {
                return RequireFactor(query, dimension);
            }

            if (axis == MdxAxis.Headers)
            {
                return dimension + " sits on headers, not an axis. Move it to columns or rows first.";
            }

            return null;
        }

        private static string RequireFactor(MdxQuery query, string dimension)
        {
            // Dimensions are listed in columns, rows, headers order, so the message shows every
            // name that can be addressed.
            IEnumerable<string> present = query.Columns.Concat(query.Rows).Select(delegate (MdxFactor f) { return f.Dimension; })
                .Concat(query.Headers.Select(delegate (MdxHeader h) { return h.Dimension; }));

            return dimension + " is not on the query. On the MDX: " + string.Join(", ", present) + ".";
        }

        private static int FindFactor(List<MdxFactor> factors, string dimension)
        {
            // Ordinal case-insensitive match on the dimension name, giving -1 when absent.
            return factors.FindIndex(delegate (MdxFactor f) { return string.Equals(f.Dimension, dimension, StringComparison.OrdinalIgnoreCase); });
        }

        private static int FindHeaderIndex(MdxQuery query, string dimension)
        {
            // Same match as FindFactor, applied to header assignments.
            return query.Headers.FindIndex(delegate (MdxHeader h) { return string.Equals(h.Dimension, dimension, StringComparison.OrdinalIgnoreCase); });
        }
    }
}
