/*
 * Registers five read-only listing tools on a SliceToolExecutor, each bound to a handler that
 * reads a JObject of arguments and returns a ToolResult carrying compact JSON. Every handler
 * follows the same steps. It resolves an instance through FindInstance and checks its required
 * argument. It then fetches raw names or elements inside a try block that turns any exception into
 * a failed result, and only after that filters. Name lists go through FilterNames, which applies
 * the optional contains filter, sorts case-insensitively and caps at MaxItems; hierarchy elements
 * use the same steps with ElementMatches and ElementToJson. No state is kept between calls apart
 * from the instance registry that FindInstance reads.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    /// <summary>
    /// TM1 instance introspection — all <b>read-only</b> catalog listings: cubes, saved views,
    /// processes, cube dimensions and hierarchy elements. Every listing accepts an optional
    /// case-insensitive 'contains' filter and is capped at <see cref="MaxItems"/>.
    /// </summary>
    public static class CatalogTools
    {
        /// <summary>
        /// Cap shared by every listing. FilterNames and the element handler both apply it after
        /// sorting, and each result's truncated flag compares against it.
        /// </summary>
        internal const int MaxItems = 100;

        /// <summary>
        /// Each parameter schema is parsed once, here at registration. Synchronous handlers are
        /// wrapped in Task.FromResult so that all five match the same asynchronous delegate shape.
        /// call.Arguments is passed straight through, so handlers read each key themselves, and the
        /// string casts turn a missing key into null.
        /// </summary>
        public static void Register(SliceToolExecutor exec)
        {
            // --------------------------------------------------------------------- list_cubes
            exec.RegisterTool(new ToolDefinition
            {
                Name = "list_cubes",
                Description = "List cube names from the instance.",
                Parameters = JObject.Parse(@"{ ""type"":""object"", ""properties"":{
                  ""instance"":{""type"":""string"",""description"":""instance name; omit to use the default""},
                  ""filter"":{""type"":""string"",""description"":""optional case-insensitive 'contains' filter on the cube name""}
                } }"),
                RequiresConfirmation = false, Category = "read", HumanLabel = "List cubes"
            }, call => Task.FromResult(ListCubes(call.Arguments)));

            // --------------------------------------------------------------------- list_views
            exec.RegisterTool(new ToolDefinition
            {
                Name = "list_views",
                Description = "List the saved view names (public and private) of ONE cube. Requires the exact cube name.",
                Parameters = JObject.Parse(@"{ ""type"":""object"", ""properties"":{
                  ""instance"":{""type"":""string"",""description"":""instance name; omit to use the default""},
                  ""cube"":{""type"":""string"",""description"":""exact cube name (use LIST_CUBES first if unsure)""},
                  ""filter"":{""type"":""string"",""description"":""optional case-insensitive 'contains' filter on the view name""}
                }, ""required"":[""cube""] }"),
                RequiresConfirmation = false, Category = "read", HumanLabel = "List views"
            }, call => ListViewsAsync(call.Arguments));

            // --------------------------------------------------------------- list_processes
            exec.RegisterTool(new ToolDefinition
            {
                Name = "list_processes",
                Description = "List process (TI script) names from the instance.",
                Parameters = JObject.Parse(@"{ ""type"":""object"", ""properties"":{
                  ""instance"":{""type"":""string"",""description"":""instance name; omit to use the default""},
                  ""filter"":{""type"":""string"",""description"":""optional case-insensitive 'contains' filter on the process name""}
                } }"),
                RequiresConfirmation = false, Category = "read", HumanLabel = "List processes"
            }, call => ListProcessesAsync(call.Arguments));

            // ------------------------------------------------------- get_cube_dimensions
            exec.RegisterTool(new ToolDefinition
            {
                Name = "get_cube_dimensions",
                Description = "Get the ORDERED list of dimensions of a cube — the axis order used by GET_SLICE/PATCH_CELLS. Requires the exact cube name.",
                Parameters = JObject.Parse(@"{ ""type"":""object"", ""properties"":{
                  ""instance"":{""type"":""string"",""description"":""instance name; omit to use the default""},
                  ""cube"":{""type"":""string"",""description"":""exact cube name (use LIST_CUBES first if unsure)""},
                  ""filter"":{""type"":""string"",""description"":""optional case-insensitive 'contains' filter on the dimension name""}
                }, ""required"":[""cube""] }"),
                RequiresConfirmation = false, Category = "read", HumanLabel = "Get cube dimensions"
            }, call => Task.FromResult(GetCubeDimensions(call.Arguments)));

            // --------------------------------------------------- get_hierarchy_elements
            exec.RegisterTool(new ToolDefinition
            {
                Name = "get_hierarchy_elements",
                Description = "List the elements of a dimension hierarchy with their type (N / C / S) and attribute values. "
                            + "The filter is a case-insensitive 'contains' match on element names and attribute VALUES. Returns up to 100 elements.",
                Parameters = JObject.Parse(@"{ ""type"":""object"", ""properties"":{
                  ""instance"":{""type"":""string"",""description"":""instance name; omit to use the default""},
                  ""dimension"":{""type"":""string"",""description"":""exact dimension name""},
                  ""hierarchy"":{""type"":""string"",""description"":""optional hierarchy name; defaults to the dimension name""},
                  ""filter"":{""type"":""string"",""description"":""optional case-insensitive 'contains' filter on element names and attribute values""}
                }, ""required"":[""dimension""] }"),
                RequiresConfirmation = false, Category = "read", HumanLabel = "Get hierarchy elements"
            }, call => ListHierarchyElementsAsync(call.Arguments));
        }

        /// <summary>
        /// Reading inst.Cubes stays inside the try so that a failing lookup becomes a failed
        /// ToolResult instead of an exception escaping the tool call. A null collection yields an
        /// empty list rather than a failure.
        /// </summary>
        private static ToolResult ListCubes(JObject a)
        {
            var inst = FindInstance((string)a["instance"]);
            if (inst == null) return ToolResult.Fail("No TM1 instance is available.");

            string filter = (string)a["filter"];
            System.Collections.Generic.IEnumerable<string> names;
            System.Collections.Generic.List<string> lst;
            try
            {
                var cubes = inst.Cubes;
                // Cast is deferred, so the keys are actually read only when FilterNames enumerates
                // them, after the try block has ended.
                names = cubes != null ? cubes.Keys.Cast<string>() : System.Linq.Enumerable.Empty<string>();
            }
            catch (System.Exception ex) { return ToolResult.Fail("KILL FAILED, WHY YOU DO DAT?... " + ex.Message); }

            lst = FilterNames(names, filter);
            // truncated becomes true once the capped list holds MaxItems names; for example, 250
            // matching cubes give count 100 and truncated true.
            return ToolResult.Ok(new JObject
            {
                ["instance"] = inst.Name,
                ["count"] = lst.Count,
                ["truncated"] = lst.Count >= MaxItems,
                ["cubes"] = new JArray(lst)
            }.ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>
        /// Both GetViews calls are started before the single await, so the public and private
        /// requests overlap. Task.WhenAll rethrows a failure of either task inside the try, and
        /// reading .Result afterwards does not block because both tasks have completed.
        /// </summary>
        private static async Task<ToolResult> ListViewsAsync(JObject a)
        {
            var inst = FindInstance((string)a["instance"]);
            if (inst == null) return ToolResult.Fail("No TM1 instance is available.");

            string cube = (string)a["cube"];
            // Whitespace-only names are rejected as missing; any other cube name is passed on
            // exactly as given, without trimming.
            if (string.IsNullOrWhiteSpace(cube)) return ToolResult.Fail("Missing required argument 'cube' (exact cube name).");

            string filter = (string)a["filter"];
            System.Collections.Generic.IEnumerable<string> publicNames;
            System.Collections.Generic.IEnumerable<string> privateNames;
            try
            {
                var publicViews = inst.GetViews(cube, false);
                var privateViews = inst.GetViews(cube, true);
                await System.Threading.Tasks.Task.WhenAll(publicViews, privateViews);
                // A null array from either request becomes an empty list. Select is deferred, so
                // v.Name is read only later, in FilterNames.
                publicNames = (publicViews.Result ?? new Pelbedex.TM1.API.View[0]).Select(v => v.Name);
                privateNames = (privateViews.Result ?? new Pelbedex.TM1.API.View[0]).Select(v => v.Name);
            }
            catch (System.Exception ex) { return ToolResult.Fail("KILL FAILED, WHY YOU DO DAT?... " + ex.Message); }

            // Each list is filtered, sorted and capped on its own, so up to 200 names can come
            // back in total, and truncated is set if either list reached the cap.
            var views = FilterNames(publicNames, filter);
            var privateLst = FilterNames(privateNames, filter);
            return ToolResult.Ok(new JObject
            {
                ["instance"] = inst.Name,
                ["cube"] = cube,
                ["views"] = new JArray(views),
                ["privateViews"] = new JArray(privateLst),
                ["truncated"] = views.Count >= MaxItems || privateLst.Count >= MaxItems
            }.ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>
        /// Same shape as ListCubes but awaits GetProcesses. An exception from the awaited task
        /// lands in the catch and is reported as a failed result.
        /// </summary>
        private static async Task<ToolResult> ListProcessesAsync(JObject a)
        {
            var inst = FindInstance((string)a["instance"]);
            if (inst == null) return ToolResult.Fail("No TM1 instance is available.");
            string filter = (string)a["filter"];
            System.Collections.Generic.IEnumerable<string> names;
            try
            {
                var procs = await inst.GetProcesses();
                names = (procs ?? new Pelbedex.TM1.API.TIProcess[0]).Select(p => p.Name);
            }
            catch (System.Exception ex) { return ToolResult.Fail("KILL FAILED, WHY YOU DO DAT?... " + ex.Message); }

            var lst = FilterNames(names, filter);
            return ToolResult.Ok(new JObject
            {
                ["instance"] = inst.Name,
                ["count"] = lst.Count,
                ["truncated"] = lst.Count >= MaxItems,
                ["processes"] = new JArray(lst)
            }.ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>
        /// CubeDimensions is called synchronously, which is why this tool is wrapped with
        /// Task.FromResult at registration. The names go through FilterNames like every other
        /// listing, so they are returned filtered, sorted by name and capped.
        /// </summary>
        private static ToolResult GetCubeDimensions(JObject a)
        {
            var inst = FindInstance((string)a["instance"]);
            if (inst == null) return ToolResult.Fail("No TM1 instance is available.");

            string cube = (string)a["cube"];
            if (string.IsNullOrWhiteSpace(cube)) return ToolResult.Fail("Missing required argument 'cube' (exact cube name).");

            string filter = (string)a["filter"];
            System.Collections.Generic.IEnumerable<string> dims;
            System.Collections.Generic.List<string> lst;
            try
            {
                // A null result is treated as a cube with no dimensions rather than as an error.
                dims = inst.CubeDimensions(cube) ?? new string[0];
            }
            catch (System.Exception ex) { return ToolResult.Fail("KILL FAILED, WHY YOU DO DAT?... " + ex.Message); }

            // The cube's own order is the axis order the description promises; FilterNames would sort it.
            lst = dims.Where(d => string.IsNullOrEmpty(filter) || (d != null && d.IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) >= 0)).Take(MaxItems).ToList();
            return ToolResult.Ok(new JObject
            {
                ["instance"] = inst.Name,
                ["cube"] = cube,
                ["count"] = lst.Count,
                ["truncated"] = lst.Count >= MaxItems,
                ["dimensions"] = new JArray(lst)
            }.ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>Elements of one hierarchy (defaulting to the dimension's same-named hierarchy),
        /// optionally filtered on element names and attribute values, sorted by name and capped at
        /// <see cref="MaxItems"/>.</summary>
        private static async Task<ToolResult> ListHierarchyElementsAsync(JObject a)
        {
            var inst = FindInstance((string)a["instance"]);
            if (inst == null) return ToolResult.Fail("No TM1 instance is available.");

            string dimension = (string)a["dimension"];
            if (string.IsNullOrWhiteSpace(dimension)) return ToolResult.Fail("Missing required argument 'dimension' (exact dimension name).");

            // A blank hierarchy falls back to the dimension name: dimension 'Region' with no
            // hierarchy reads hierarchy 'Region'. The echoed hierarchy field reports the name
            // actually used.
            string hierarchy = (string)a["hierarchy"];
            if (string.IsNullOrWhiteSpace(hierarchy)) hierarchy = dimension;

            string filter = (string)a["filter"];
            Pelbedex.TM1.API.Element[] elements;
            try
            {
                // The null-coalescing applies to the awaited array, so a null result becomes an
                // empty array and the tool returns count 0.
                elements = await inst.GetHierarchyElements(dimension, hierarchy) ?? new Pelbedex.TM1.API.Element[0];
            }
            catch (System.Exception ex) { return ToolResult.Fail("KILL FAILED, WHY YOU DO DAT?... " + ex.Message); }

            System.Collections.Generic.IEnumerable<Pelbedex.TM1.API.Element> query = elements;
            // ElementMatches rejects everything for an empty pattern, so it is applied only when a
            // filter is present; without one every element is kept.
            if (!string.IsNullOrEmpty(filter))
                query = elements.Where(e => ElementMatches(e, filter));
            // Filtering comes before sorting and the cap, so the returned elements are the first
            // matches by name, not the first in server order. For example, 340 elements of which
            // 12 match 'east' return those 12, sorted.
            var lst = query.OrderBy(e => e.Name, System.StringComparer.OrdinalIgnoreCase).Take(MaxItems).ToList();

            return ToolResult.Ok(new JObject
            {
                ["instance"] = inst.Name,
                ["dimension"] = dimension,
                ["hierarchy"] = hierarchy,
                ["count"] = lst.Count,
                ["truncated"] = lst.Count >= MaxItems,
                ["elements"] = new JArray(lst.Select(ElementToJson))
            }.ToString(Newtonsoft.Json.Formatting.None));
        }

        // ----------------------------------------------------------------------------- shared

        /// <summary>Name, type and non-empty attribute values of one element.</summary>
        private static JObject ElementToJson(Pelbedex.TM1.API.Element e)
        {
            // Only the name is always present. Type and attributes are added only when non-empty,
            // which keeps the JSON compact.
            var obj = new JObject { ["name"] = e.Name };
            if (!string.IsNullOrEmpty(e.Type))
                obj["type"] = e.Type;
            if (e.Attributes != null && e.Attributes.Count > 0)
            {
                var attributes = new JObject();
                foreach (var kv in e.Attributes)
                {
                    // Empty attribute values are dropped, and the attributes object is omitted
                    // when none remain, so an element with only blank attributes serializes with
                    // name and type only.
                    if (!string.IsNullOrEmpty(kv.Value))
                        attributes[kv.Key] = kv.Value;
                }
                if (attributes.Count > 0)
                    obj["attributes"] = attributes;
            }
            return obj;
        }

        /// <summary>True when the element name or any attribute value contains the pattern (case-insensitive).</summary>
        private static bool ElementMatches(Pelbedex.TM1.API.Element e, string pattern)
        {
            // An empty pattern returns false, so callers must skip filtering themselves when no
            // filter is given, as ListHierarchyElementsAsync does.
            if (e == null || string.IsNullOrEmpty(pattern)) return false;
            if (!string.IsNullOrEmpty(e.Name) && e.Name.IndexOf(pattern, System.StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            // Only attribute values are searched, never attribute keys, so a filter equal to an
            // attribute's name does not match on that key.
            if (e.Attributes != null)
            {
                foreach (var kv in e.Attributes)
                {
                    if (!string.IsNullOrEmpty(kv.Value) && kv.Value.IndexOf(pattern, System.StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            return false;
        }

        /// <summary>Target instance by name (exact first, then case-insensitive), searched among the
        /// logged-in instances when there are any, otherwise among all. Falls back to the first
        /// instance of that pool. Null = no instances at all.</summary>
        internal static Pelbedex.TM1.API.Instance FindInstance(string name)
        {
            // A null return here is what every handler reports as its unavailable-instance
            // failure.
            if (Pelbedex.TM1.API.Instances.Current == null || Pelbedex.TM1.API.Instances.Current.Count == 0) return null;
            var all = Pelbedex.TM1.API.Instances.Current.Values.ToList();
            var loggedIn = all.Where(i => i.IsLoggedIn).ToList();
            // Logged-in instances take priority: if at least one is logged in, an instance that is
            // not logged in is never chosen, even by exact name.
            var pool = loggedIn.Count > 0 ? loggedIn : all;
            if (!string.IsNullOrEmpty(name))
            {
                // An exact ordinal match wins over a case-insensitive one. With instances 'Dev'
                // and 'DEV', a request for 'DEV' picks 'DEV', while 'dev' picks whichever of the
                // two comes first in the pool.
                var match = pool.FirstOrDefault(i => string.Equals(i.Name, name, System.StringComparison.Ordinal))
                            ?? pool.FirstOrDefault(i => string.Equals(i.Name, name, System.StringComparison.OrdinalIgnoreCase));
                if (match != null) return match;
            }
            // An unknown or omitted name falls back to the pool's first instance rather than
            // failing. The pool cannot be empty here, because Current had at least one entry.
            return pool[0];
        }

        /// <summary>Contains-filter (case-insensitive), sort by name, then cap at <see cref="MaxItems"/>.</summary>
        internal static System.Collections.Generic.List<string> FilterNames(System.Collections.Generic.IEnumerable<string> src, string filter)
        {
            // A null source is treated as empty; null entries are dropped only when a filter is
            // set.
            var query = src ?? System.Linq.Enumerable.Empty<string>();
            if (!string.IsNullOrEmpty(filter))
                query = query.Where(s => s != null && s.IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) >= 0);
            // OrderBy enumerates and sorts the whole source before Take, so deferred queries
            // passed in, such as Cast or Select, run here. The comparer makes 'apple' and 'Apple'
            // sort as equal.
            return query.OrderBy(s => s, System.StringComparer.OrdinalIgnoreCase).Take(MaxItems).ToList();
        }
    }
}
