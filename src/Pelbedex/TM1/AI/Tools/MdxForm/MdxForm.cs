/*
 * Posts an MDX query to TM1 as a cellset create request, parses the returned axis shape into an
 * MdxCheckResult, and applies the size rules in ShapeError. CheckAsync is the entry point: it
 * sends the request, parses the response with FromJson, then calls CellsetDelete without awaiting
 * it. Any exception is turned into the Error text, and ShapeError returns that text first.
 * ListSetAsync asks the server to enumerate candidate compact sets through GetSetMemberNamesAsync
 * and keeps one only when SameMembers matches the intended list. HierarchyOrderAsync,
 * GetSetMemberNamesAsync and SetContainsAsync return null on failure instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using RestSharp;
using Pelbedex.TM1.API;

namespace Pelbedex.TM1.AI.Tools.MdxForm
{
    /// <summary>
    /// One axis inside the "Mdx" check result: its Ordinal, exact Cardinality, the hierarchies an
    /// extracted tuple must name, and the member names of the FIRST tuple.
    /// </summary>
    public sealed class MdxAxisInfo
    {
        /// <summary>
        /// Both lists are created here and only have private setters, so FromJson and readers can
        /// Add or iterate without null checks.
        /// </summary>
        public MdxAxisInfo()
        {
            Hierarchies = new List<MdxHierarchyRef>();
            FirstTuple  = new List<string>();
        }

        public int   Ordinal     { get; set; }   // 0 = columns, 1 = rows, ...
        public long  Cardinality { get; set; }
        public List<MdxHierarchyRef> Hierarchies { get; private set; }
        public List<string>          FirstTuple  { get; private set; }
    }

    /// <summary>
    /// The result of a standalone MDX check, nested to mirror the TM1 response shape
    /// ("Mdx" → { CellsetId, Cube.Name, Axes[] }), so the JSON and the C# model line up.
    /// </summary>
    public sealed class MdxCheckResult
    {
        public MdxCheckResult()
        {
            Axes = new List<MdxAxisInfo>();
        }

        public string Error     { get; set; }   // set when TM1 rejects the query (⇒ invalid)
        public string CellsetId { get; set; }
        public string Cube      { get; set; }
        public List<MdxAxisInfo> Axes { get; private set; }

        /// <summary>
        /// Returns the first axis with that ordinal, or null when none exists; ShapeError depends
        /// on this null to detect missing COLUMNS or ROWS.
        /// </summary>
        public MdxAxisInfo Axis(int ordinal)
        {
            return Axes.FirstOrDefault(a => a.Ordinal == ordinal);
        }
    }

    /// <summary>
    /// Parses TM1's CellsetCreate "Mdx" check object to get each axis's exact Cardinality and
    /// hierarchies, and reads member lists and set membership from TM1.
    /// </summary>
    public static class MdxTm1
    {
        /// <summary>Largest COLUMNS x ROWS cell count accepted.</summary>
        public const long MaxCells = 100000;

        /// <summary>
        /// Requests the cube name, each axis's ordinal and cardinality, and hierarchies with their
        /// dimension names. Only the first tuple ($top=1) and its member names are requested, so
        /// the response size does not grow with the axis size.
        /// </summary>
        private const string ShapeExpand =
            "Cube($select=Name),"
          + "Axes($select=Ordinal,Cardinality;"
          +   "$expand=Hierarchies($select=Name;$expand=Dimension($select=Name)),"
          +   "Tuples($top=1;$expand=Members($select=Name)))";

        /// <summary>Check an MDX query's shape.</summary>
        public static async Task<MdxCheckResult> CheckAsync(Instance instance, string mdx)
        {
            try
            {
                var request = new RestRequest(Resources.CELLSET_CREATE, Method.POST);
                request.AddQueryParameter("$expand", ShapeExpand);
                // The sandbox query parameter is added only when a sandbox is set and it differs
                // from Resources.EMPTY_THREAD_SANDED_ID.
                if (!string.IsNullOrEmpty(instance.Sandbox) && instance.Sandbox != Resources.EMPTY_THREAD_SANDED_ID)
                {
                    request.AddQueryParameter(Resources.SANDBOX_HEADER_TM1, instance.Sandbox);
                }
                // The request body is compact JSON with a single MDX property holding the query
                // text unchanged.
                request.AddParameter(Resources.POST_DATA, new JObject { [Resources.MDX] = mdx }.ToString(Newtonsoft.Json.Formatting.None), ParameterType.RequestBody);

                var response = await instance.ExecuteRequestAsync(request);
                // JObject.Parse throws on content that is not a JSON object; that exception is
                // caught below and becomes Error.
                var check = FromJson(response.Content);

                // A check-only cellset is throwaway — fire-and-forget, don't await on the main path.
                if (!string.IsNullOrEmpty(check.CellsetId)) { instance.CellsetDelete(check.CellsetId); }
                return check;
            }
            catch (Exception ex)
            {
                // Every failure, whether a server rejection, a transport error or a parse error,
                // is returned as Error instead of thrown.
                return new MdxCheckResult { Error = Message(ex) };
            }
        }

        /// <summary>Parse a TM1 CellsetCreate "Mdx" check object.</summary>
        public static MdxCheckResult FromJson(string json)
        {
            var obj = JObject.Parse(json);
            var check = new MdxCheckResult
            {
                CellsetId = (string)obj["ID"],
                Cube      = (string)obj.SelectToken("Cube.Name")
            };

            // A response without an Axes array yields no axes, which ShapeError reports as missing
            // COLUMNS/ROWS.
            foreach (var axisToken in obj["Axes"] as JArray ?? new JArray())
            {
                // A missing Ordinal falls back to the axis's position in the list. A missing
                // Cardinality becomes 0, which ShapeError treats as an empty axis.
                var axis = new MdxAxisInfo
                {
                    Ordinal     = (int?)axisToken["Ordinal"] ?? check.Axes.Count,
                    Cardinality = (long?)axisToken["Cardinality"] ?? 0
                };

                foreach (var hToken in axisToken["Hierarchies"] as JArray ?? new JArray())
                {
                    var h = (string)hToken["Name"];
                    // When the dimension is not present in the response, the hierarchy name is
                    // used as the dimension name.
                    axis.Hierarchies.Add(new MdxHierarchyRef
                    {
                        Hierarchy = h,
                        Dimension = (string)hToken.SelectToken("Dimension.Name") ?? h
                    });
                }

                // Only the first tuple is read; an axis with no tuples leaves FirstTuple empty.
                var tuple = (axisToken["Tuples"] as JArray ?? new JArray()).FirstOrDefault();
                if (tuple != null)
                {
                    foreach (var member in tuple["Members"] as JArray ?? new JArray())
                    {
                        // A member without a Name adds a null entry, so FirstTuple keeps the same
                        // length as the tuple.
                        axis.FirstTuple.Add((string)member["Name"]);
                    }
                }

                check.Axes.Add(axis);
            }

            return check;
        }

        /// <summary>Null when the Mdx passes the shape checks; otherwise the reason.</summary>
        public static string ShapeError(MdxCheckResult check)
        {
            // A server or parse error takes priority over every size rule.
            if (check.Error != null) { return check.Error; }

            var columns = check.Axis(0);
            var rows    = check.Axis(1);
            if (columns == null || rows == null) { return "Mdx has no COLUMNS/ROWS axes."; }
            if (columns.Cardinality == 0) { return "COLUMNS is empty."; }
            if (rows.Cardinality == 0)    { return "ROWS is empty."; }

            // Example: 16,380 columns with 5 row hierarchies gives 16,385, which is rejected;
            // 16,380 columns with 4 row hierarchies passes this check.
            if (columns.Cardinality + rows.Hierarchies.Count > 16384)
            {
                return "Mdx too large: " + columns.Cardinality + " columns wide, a COLUMNS tuple would render as a name longer than 16,384 characters.";
            }

            // Example: 400 x 300 = 120,000 exceeds the cap and is rejected; 400 x 250 = 100,000
            // passes because the test is strictly greater than.
            long cardinality = columns.Cardinality * rows.Cardinality;
            if (cardinality > MaxCells)
            {
                return "Mdx too large: " + columns.Cardinality + " x " + rows.Cardinality + " cells (cap " + MaxCells + ").";
            }

            return null;
        }

        /// <summary>
        /// A hierarchy's element names as TM1 returns them (the dimension's own hierarchy when none
        /// is given). Null on any TM1 error.
        /// </summary>
        public static async Task<List<string>> HierarchyOrderAsync(Instance instance, string dimension, string hierarchy)
        {
            try
            {
                // An empty or null hierarchy name falls back to the dimension name.
                var elements = await instance.GetHierarchyElements(dimension, string.IsNullOrEmpty(hierarchy) ? dimension : hierarchy);
                // A null result gives an empty list, and null elements are skipped; the remaining
                // names keep the server's order.
                return (elements ?? new Element[0])
                    .Where(e => e != null)
                    .Select(e => e.Name)
                    .ToList();
            }
            catch
            {
                // Null separates a failed call from a hierarchy that really has no elements.
                return null;
            }
        }

        /// <summary>
        /// ListSet + post-validation: keep a relaxed set only when it enumerates EXACTLY the intended
        /// list in the same order. Below 3 or above 100 members always strict.
        /// </summary>
        public static async Task<string> ListSetAsync(Instance instance, string dimension, string hierarchy, IList<string> elements)
        {
            // The strict list is built first because it is the fallback whenever neither compact
            // form verifies.
            var strict = MdxEdits.ListSet(dimension, hierarchy, elements);
            // Example: lists of 2 or 101 elements return the strict set without any server call;
            // otherwise at most three enumeration calls follow.
            if (elements.Count < 3 || elements.Count > 100) { return strict; }

            var first = MdxText.Member(dimension, hierarchy, elements[0]);
            var last  = MdxText.Member(dimension, hierarchy, elements[elements.Count - 1]);

            // Enumerates a set holding only the first element; exactly one returned name means the
            // member resolved on the server.
            var enumeration = await GetSetMemberNamesAsync(instance, Resources.MDX_SET_EXPRESSION_OPEN_BRACKET + first + Resources.MDX_SET_EXPRESSION_CLOSED_BRACKET);
            // A TM1 error skips straight to the range form.
            if (enumeration != null && enumeration.Count == 1)
            {
                // The relaxed form is rebuilt from the name the server returned, followed by
                // Resources.ORDER_ASC. It is kept only if its enumeration equals the intended list
                // in the same order.
                var relaxed = Resources.MDX_SET_EXPRESSION_OPEN_BRACKET + MdxText.Member(dimension, hierarchy, enumeration[0]) + Resources.ORDER_ASC;
                var relaxedEnumeration = await GetSetMemberNamesAsync(instance, relaxed);
                if (SameMembers(relaxedEnumeration, elements)) { return relaxed; }
            }

            // The range form runs from the first element to the last element. It is kept only if
            // enumerating it yields exactly the intended list; otherwise the strict set is
            // returned.
            var aliased = Resources.MDX_SET_EXPRESSION_OPEN_BRACKET + first + Resources.MDX_SET_EXPRESSION_COLON + last + Resources.MDX_SET_EXPRESSION_CLOSED_BRACKET;
            var aliasedEnumeration = await GetSetMemberNamesAsync(instance, aliased);
            return SameMembers(aliasedEnumeration, elements) ? aliased : strict;
        }

        /// <summary>Enumerate a set's member names. Null on any TM1 error.</summary>
        internal static async Task<List<string>> GetSetMemberNamesAsync(Instance instance, string set)
        {
            try
            {
                var result = await instance.ExecuteMDXSetExpression(set);
                // A reported Cardinality that differs from the number of tuples returned counts as
                // failure, so a partial list never reaches SameMembers.
                if (result == null || result.Tuples == null || result.Cardinality != (long)result.Tuples.Length) { return null; }
                // A tuple without exactly one member maps to a null name, which never equals a
                // non-null expected name.
                return result.Tuples.Select(t => Name(t)).ToList();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>True when both lists hold the same names in the same order (case-insensitive).</summary>
        private static bool SameMembers(List<string> actual, IList<string> expected)
        {
            // The count check is required because Zip stops at the shorter list; without it, a
            // prefix would match.
            if (actual == null || actual.Count != expected.Count) { return false; }
            return actual.Zip(expected, (a, e) => string.Equals(a, e, StringComparison.OrdinalIgnoreCase)).All(same => same);
        }

        /// <summary>
        /// Whether TM1 reports the member as part of the set. Returns null on any TM1 error.
        /// </summary>
        public static async Task<bool?> SetContainsAsync(Instance instance, string set, string member)
        {
            try
            {
                // The set is passed through MdxText.Braced, and the member text is inserted as
                // given between the resource fragments.
                var code = Resources.MDX_SET_CONTAINS_PREFIX + MdxText.Braced(set)
                    + Resources.MDX_SET_CONTAINS_SEPARATOR + member
                    + Resources.UsageCodeSetExpression;
                var result = await instance.ExecuteMDXSetExpression(code);
                // A null result yields false, not null; only an exception yields null.
                return result != null && result.Cardinality > 0;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>The name of a tuple's single member, or null when it has not exactly one.</summary>
        private static string Name(Pelbedex.TM1.API.Tuple tuple)
        {
            // Both a null Members array and a tuple with zero or several members give null.
            return tuple.Members != null && tuple.Members.Length == 1 ? tuple.Members[0].Name : null;
        }

        // ==============================================================================================
        // Shared helpers
        // ==============================================================================================

        /// <summary>
        /// Unwrap aggregated exceptions and return Message, falling back to InnerException.Message,
        /// then to the exception type name. Never null/empty.
        /// </summary>
        public static string Message(Exception ex)
        {
            var current = ex;
            // Nested AggregateExceptions are unwrapped until a non-aggregate exception or one
            // without an inner exception is reached.
            while (current is AggregateException && current.InnerException != null)
            {
                current = current.InnerException;
            }

            var detail = current.Message;
            if (string.IsNullOrWhiteSpace(detail) && current.InnerException != null)
            {
                detail = current.InnerException.Message;
            }

            // Example: an exception with a blank message and no inner exception returns its type
            // name; any other message is returned trimmed.
            return string.IsNullOrWhiteSpace(detail) ? current.GetType().Name : detail.Trim();
        }
    }
}
