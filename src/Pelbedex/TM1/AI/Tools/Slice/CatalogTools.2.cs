/*
 * Exposes five read-only TM1 catalog lookups as tools on a SliceToolExecutor, each backed by a
 * handler that reads its arguments from a JObject and returns compact JSON. Every handler follows
 * the same path: ResolveInstance picks the target instance, required parameters are checked, the
 * backend call runs inside a try so any exception becomes a failed ToolResult with the exception
 * message appended, and the names are then filtered, sorted and capped. Filter does this for plain
 * name lists, while element lookups use ElementMatches so attribute values can match too. The
 * truncated flag is true whenever the returned count reaches DefaultMaxResults, including when
 * exactly 100 items matched.
 */
namespace Pelbedex.TM1.AI.Tools.Slice
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Read-only TM1 catalog tools: list cubes, views, TI processes, cube dimensions and
    /// dimension hierarchy elements.
    /// </summary>
    public static class CatalogTools
    {
        /// <summary>Default cap on the number of items returned by a catalog tool.</summary>
        private const int DefaultMaxResults = 100;

        /// <summary>
        /// All five definitions share the catalog category and need no confirmation; each schema
        /// string is parsed with JObject.Parse while registering, so schema text that is not valid
        /// JSON throws here rather than when the tool runs.
        /// </summary>
        public static void Register(SliceToolExecutor exec)
        {
            // ListCubes and GetCubeDimensions are synchronous, so their results are wrapped with
            // Task.FromResult; the other three handlers are async and return their tasks directly.
            exec.Add(new ToolDefinition
            {
                Name = Aa.catalog_cubes,
                Description = Aa.cubes_desc,
                Parameters = JObject.Parse(Aa.cubes_schema_json),
                RequiresConfirmation = false,
                Category = Aa.category_catalog,
                HumanLabel = Aa.HumanLabel_List_cubes
            }, d => Task.FromResult(ListCubes(d.Arguments)));

            exec.Add(new ToolDefinition
            {
                Name = Aa.catalog_views,
                Description = Aa.views_desc,
                Parameters = JObject.Parse(Aa.views_schema_json),
                RequiresConfirmation = false,
                Category = Aa.category_catalog,
                HumanLabel = Aa.HumanLabel_List_views
            }, d => ListViews(d.Arguments));

            exec.Add(new ToolDefinition
            {
                Name = Aa.catalog_processes,
                Description = Aa.processes_desc,
                Parameters = JObject.Parse(Aa.processes_schema_json),
                RequiresConfirmation = false,
                Category = Aa.category_catalog,
                HumanLabel = Aa.HumanLabel_List_processes
            }, d => ListProcesses(d.Arguments));

            exec.Add(new ToolDefinition
            {
                Name = Aa.catalog_dimensions,
                Description = Aa.dimensions_desc,
                Parameters = JObject.Parse(Aa.dimensions_schema_json),
                RequiresConfirmation = false,
                Category = Aa.category_catalog,
                HumanLabel = Aa.HumanLabel_Get_cube_dimensions
            }, d => Task.FromResult(GetCubeDimensions(d.Arguments)));

            exec.Add(new ToolDefinition
            {
                Name = Aa.catalog_hierarchy_elements,
                Description = Aa.hierarchy_desc,
                Parameters = JObject.Parse(Aa.hierarchy_schema_json),
                RequiresConfirmation = false,
                Category = Aa.category_catalog,
                HumanLabel = Aa.HumanLabel_Get_dimension_elements
            }, d => GetHierarchyElements(d.Arguments));
        }

        // ---------------------------------------------------------------- handlers

        private static ToolResult ListCubes(JObject args)
        {
            // Casting a missing JToken to string yields null, so an absent instance argument falls
            // through to the default choice in ResolveInstance.
            var instance = ResolveInstance((string) args[Aa.param_instance]);
            // A null instance means no instances are configured at all; a named instance that is
            // not found still resolves to a fallback rather than null.
            if (instance == null)
                return ToolResult.Fail(Aa.err_instance_none_connected);

            var filter = (string) args[Aa.param_name_contains];

            IEnumerable<string> cubeNames;
            try
            {
                var cubes = instance.Cubes;
                // A null Cubes collection is treated as an empty catalog, so the tool succeeds
                // with a count of zero.
                cubeNames = cubes != null ? cubes.Keys.Cast<string>() : Enumerable.Empty<string>();
            }
            catch (Exception ex)
            {
                return ToolResult.Fail(Aa.err_catalog_request_failed + ex.Message);
            }

            var names = Filter(cubeNames, filter);

            // Formatting.None serializes the result as a single-line JSON string, which is what
            // ToolResult.Ok receives.
            return ToolResult.Ok(new JObject
            {
                [Aa.param_instance] = instance.Name,
                [Aa.tag_count] = names.Count,
                [Aa.tag_truncated] = names.Count >= DefaultMaxResults,
                [Aa.tag_cubes] = new JArray(names)
            }.ToString(Newtonsoft.Json.Formatting.None));
        }

        private static async Task<ToolResult> ListViews(JObject args)
        {
            var instance = ResolveInstance((string) args[Aa.param_instance]);
            if (instance == null)
                return ToolResult.Fail(Aa.err_instance_none_connected);

            var cube = (string) args[Aa.param_cube];
            if (string.IsNullOrWhiteSpace(cube))
                return ToolResult.Fail(Aa.err_param_cube_required);

            var filter = (string) args[Aa.param_name_contains];

            Task<Pelbedex.TM1.API.View[]> privateTask;
            Task<Pelbedex.TM1.API.View[]> publicTask;
            try
            {
                // Both requests are started before awaiting, so private and public views are
                // fetched concurrently; awaiting Task.WhenAll rethrows a failure from either one,
                // which becomes a failed result.
                privateTask = instance.GetViews(cube, false);
                publicTask = instance.GetViews(cube, true);
                await Task.WhenAll(privateTask, publicTask);
            }
            catch (Exception ex)
            {
                return ToolResult.Fail(Aa.err_catalog_request_failed + ex.Message);
            }

            // Reading Result does not block here because WhenAll has already completed both tasks.
            // A null array counts as empty, and each list is filtered and capped on its own, so up
            // to 200 names can be returned.
            var privateNames = Filter((privateTask.Result ?? new Pelbedex.TM1.API.View[0]).Select(v => v.Name), filter);
            var publicNames = Filter((publicTask.Result ?? new Pelbedex.TM1.API.View[0]).Select(v => v.Name), filter);

            // No count field is written for views; truncated is true when either list reaches the
            // cap.
            return ToolResult.Ok(new JObject
            {
                [Aa.param_instance] = instance.Name,
                [Aa.param_cube] = cube,
                [Aa.tag_private_views] = new JArray(privateNames),
                [Aa.tag_public_views] = new JArray(publicNames),
                [Aa.tag_truncated] = privateNames.Count >= DefaultMaxResults || publicNames.Count >= DefaultMaxResults
            }.ToString(Newtonsoft.Json.Formatting.None));
        }

        private static async Task<ToolResult> ListProcesses(JObject args)
        {
            var instance = ResolveInstance((string) args[Aa.param_instance]);
            if (instance == null)
                return ToolResult.Fail(Aa.err_instance_none_connected);

            var filter = (string) args[Aa.param_name_contains];

            Pelbedex.TM1.API.TIProcess[] processes;
            try
            {
                // A null process array from the server is replaced with an empty one so the Select
                // below never sees null.
                processes = await instance.GetProcesses() ?? new Pelbedex.TM1.API.TIProcess[0];
            }
            catch (Exception ex)
            {
                return ToolResult.Fail(Aa.err_catalog_request_failed + ex.Message);
            }

            var names = Filter(processes.Select(p => p.Name), filter);

            // The process names are written under the tag_process_name key.
            return ToolResult.Ok(new JObject
            {
                [Aa.param_instance] = instance.Name,
                [Aa.tag_count] = names.Count,
                [Aa.tag_truncated] = names.Count >= DefaultMaxResults,
                [Aa.tag_process_name] = new JArray(names)
            }.ToString(Newtonsoft.Json.Formatting.None));
        }

        private static ToolResult GetCubeDimensions(JObject args)
        {
            var instance = ResolveInstance((string) args[Aa.param_instance]);
            if (instance == null)
                return ToolResult.Fail(Aa.err_instance_none_connected);

            var cube = (string) args[Aa.param_cube];
            if (string.IsNullOrWhiteSpace(cube))
                return ToolResult.Fail(Aa.err_param_cube_required);

            var filter = (string) args[Aa.param_name_contains];

            IEnumerable<string> dimensionNames;
            try
            {
                // CubeDimensions is called synchronously; a null result becomes an empty sequence
                // so Filter still returns an empty list.
                dimensionNames = instance.CubeDimensions(cube) ?? Enumerable.Empty<string>();
            }
            catch (Exception ex)
            {
                return ToolResult.Fail(Aa.err_catalog_request_failed + ex.Message);
            }

            var names = Filter(dimensionNames, filter);

            return ToolResult.Ok(new JObject
            {
                [Aa.param_instance] = instance.Name,
                [Aa.param_cube] = cube,
                [Aa.tag_count] = names.Count,
                [Aa.tag_truncated] = names.Count >= DefaultMaxResults,
                [Aa.tag_dimensions] = new JArray(names)
            }.ToString(Newtonsoft.Json.Formatting.None));
        }

        private static async Task<ToolResult> GetHierarchyElements(JObject args)
        {
            var instance = ResolveInstance((string) args[Aa.param_instance]);
            if (instance == null)
                return ToolResult.Fail(Aa.err_instance_none_connected);

            var dimension = (string) args[Aa.param_dimension];
            if (string.IsNullOrWhiteSpace(dimension))
                return ToolResult.Fail(Aa.err_param_dimension_required);

            var hierarchy = (string) args[Aa.param_hierarchy];
            // A whitespace-only hierarchy argument also falls back to the dimension name.
            if (string.IsNullOrWhiteSpace(hierarchy))
                hierarchy = dimension; // default hierarchy == dimension name

            var filter = (string) args[Aa.param_name_contains];

            Pelbedex.TM1.API.Element[] elements;
            try
            {
                elements = await instance.GetHierarchyElements(dimension, hierarchy) ?? new Pelbedex.TM1.API.Element[0];
            }
            catch (Exception ex)
            {
                return ToolResult.Fail(Aa.err_catalog_request_failed + ex.Message);
            }

            // Filter is not used because it only checks names; here a filter of "eur" also keeps
            // an element named "Region A" whose attribute value is "Europe".
            IEnumerable<Pelbedex.TM1.API.Element> matched = elements;
            if (!string.IsNullOrEmpty(filter))
                matched = matched.Where(e => ElementMatches(e, filter));

            // The same ordering and cap as Filter: case-insensitive ordinal sort by name, then the
            // first 100 are kept.
            var capped = matched
                .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .Take(DefaultMaxResults)
                .ToList();

            return ToolResult.Ok(new JObject
            {
                [Aa.param_instance] = instance.Name,
                [Aa.param_dimension] = dimension,
                [Aa.param_hierarchy] = hierarchy,
                [Aa.tag_count] = capped.Count,
                [Aa.tag_truncated] = capped.Count >= DefaultMaxResults,
                [Aa.tag_elements] = new JArray(capped.Select(e =>
                {
                    // Every element object carries its name; the type key appears only when the
                    // type is non-empty.
                    var obj = new JObject { [Aa.tag_name] = e.Name };
                    if (!string.IsNullOrEmpty(e.Type)) obj[Aa.tag_type] = e.Type;
                    if (e.Attributes != null && e.Attributes.Count > 0)
                    {
                        // Only attributes with non-empty values are copied, and the attributes
                        // object is left out entirely when none remain.
                        var attrs = new JObject();
                        foreach (var kv in e.Attributes)
                            if (!string.IsNullOrEmpty(kv.Value)) attrs[kv.Key] = kv.Value;
                        if (attrs.Count > 0) obj[Aa.tag_attributes] = attrs;
                    }
                    return obj;
                }))
            }.ToString(Newtonsoft.Json.Formatting.None));
        }

        // ---------------------------------------------------------------- helpers

        /// <summary>True when the element name or any attribute value contains <paramref name="needle"/> case-insensitively.</summary>
        private static bool ElementMatches(Pelbedex.TM1.API.Element element, string needle)
        {
            // An empty needle matches nothing, but GetHierarchyElements only calls this with a
            // non-empty filter.
            if (element == null || string.IsNullOrEmpty(needle)) return false;
            // The name is checked first and attribute values are scanned only if it fails;
            // attribute keys are never compared.
            if (!string.IsNullOrEmpty(element.Name) && element.Name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (element.Attributes == null) return false;
            foreach (var kv in element.Attributes)
                if (!string.IsNullOrEmpty(kv.Value) && kv.Value.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Resolve the instance a tool should query: the instance named by
        /// <paramref name="requestedName"/> when given — an exact (ordinal) name match preferred,
        /// falling back to a case-insensitive one — otherwise the first connected instance
        /// (or the first instance when none is connected).
        /// Returns null when no instances are configured at all.
        /// </summary>
        private static Pelbedex.TM1.API.Instance ResolveInstance(string requestedName)
        {
            // With no registry or an empty one there is nothing to query, and every handler turns
            // this null into the "none connected" failure.
            if (Pelbedex.TM1.API.Instances.Current == null || Pelbedex.TM1.API.Instances.Current.Count == 0)
                return null;

            var all = Pelbedex.TM1.API.Instances.Current.Values.ToList();
            // Prefer a connected instance.
            var reachable = all.Where(i => i.IsLoggedIn).ToList();
            // The requested name is only looked up inside this pool, so when at least one instance
            // is logged in, asking for a configured but disconnected instance returns the first
            // logged-in instance instead.
            var pool = reachable.Count > 0 ? reachable : all;

            if (!string.IsNullOrEmpty(requestedName))
            {
                // An exact match wins over a case-insensitive one: with "Prod" and "PROD" both in
                // the pool, a request for "PROD" returns "PROD", while a request for "prod"
                // returns the first of the two found by the case-insensitive pass.
                var exact = pool.FirstOrDefault(i => string.Equals(i.Name, requestedName, StringComparison.Ordinal));
                if (exact != null) return exact;
                var ci = pool.FirstOrDefault(i => string.Equals(i.Name, requestedName, StringComparison.OrdinalIgnoreCase));
                if (ci != null) return ci;
            }

            // The pool is non-empty here because the registry held at least one instance; which
            // one is first depends on the order in which Values enumerates.
            return pool[0];
        }

        /// <summary>
        /// Apply the optional substring filter, then the alphabetical sort and the result cap.
        /// </summary>
        private static List<string> Filter(IEnumerable<string> names, string filter)
        {
            // A null sequence is treated as empty, so callers need not guard against it.
            var query = names ?? Enumerable.Empty<string>();
            if (!string.IsNullOrEmpty(filter))
                query = query.Where(n => n != null && n.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);

            // Sorting comes before Take, so the cap keeps the alphabetically first names: from 250
            // cubes, the first 100 in case-insensitive order are returned.
            return query
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Take(DefaultMaxResults)
                .ToList();
        }
    }
}
