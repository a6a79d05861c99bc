/*
 * Registers five assistant tools with the executor and implements each one as an async handler
 * that takes the call's JSON arguments and returns a ToolResult carrying compact JSON text. Every
 * handler first resolves the named server instance through CatalogTools.FindInstance and fails at
 * once when none is found. The read tools fetch names or objects, filter and project them on the
 * client, and flag results that reach 100 entries. The create tool resolves the target object,
 * checks the supplied values against its typed property records through TryMatchProperties, posts
 * them, and attaches a trimmed failure log when the server names one. Server errors arrive as
 * Tm1RequestException and are always turned into failed results rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using App.ButtonMigration;
using Pelbedex.TM1.API;
using Pelbedex.TM1.AI.Tools.Slice;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using Messages = global::Localization.Messages;
using C = App.ButtonMigration.AgentToolHelpers;

namespace Pelbedex.TM1.AI.Tools.Explorer
{
    /// <summary>
    /// Stateless holder of the tool handlers; nothing is cached between calls, so each call fetches
    /// fresh data from the server.
    /// </summary>
    public static class Tm1ObjectTools
    {
        private const string NoLoginError = "ERROR: no logged-in TM1 instance in Slice. Ask the user to connect via Server Explorer first.";
        /// <summary>
        /// Upper bound on log characters placed into a tool result, so a long server log cannot
        /// swell the reply handed back to the assistant.
        /// </summary>
        private const int ErrorLogMaxChars = 3000;

        /// <summary>
        /// All five tools share one category, and each lambda passes only the call's arguments to
        /// its handler. Each parameter schema is parsed when the tool is registered, so a malformed
        /// schema throws here rather than on first use.
        /// </summary>
        public static void Register(ExplorerToolExecutor exec)
        {
            exec.RegisterTool(new ToolDefinition
            {
                Name = Messages.xi(),
                Description = Messages.xJ(),
                Parameters = JObject.Parse(Messages.xj()),
                RequiresConfirmation = false,
                Category = Messages.xc(),
                HumanLabel = Messages.xK(),
            }, call => CompareSubsets(call.Arguments));

            exec.RegisterTool(new ToolDefinition
            {
                Name = Messages.xk(),
                Description = Messages.xL(),
                Parameters = JObject.Parse(Messages.xl()),
                RequiresConfirmation = false,
                Category = Messages.xc(),
                HumanLabel = Messages.xM(),
            }, call => ListElements(call.Arguments));

            exec.RegisterTool(new ToolDefinition
            {
                Name = Messages.xm(),
                Description = Messages.xN(),
                Parameters = JObject.Parse(Messages.xn()),
                RequiresConfirmation = false,
                Category = Messages.xc(),
                HumanLabel = Messages.xO(),
            }, call => GetDimension(call.Arguments));

            // The two tools that change server state are the only ones registered with
            // confirmation required; the three read tools run without asking.
            exec.RegisterTool(new ToolDefinition
            {
                Name = Messages.pg(),
                Description = Messages.xo(),
                Parameters = JObject.Parse(Messages.xP()),
                RequiresConfirmation = true,
                Category = Messages.xc(),
                HumanLabel = Messages.xp(),
            }, call => CreateSubset(call.Arguments));

            exec.RegisterTool(new ToolDefinition
            {
                Name = Messages.pI(),
                Description = Messages.xQ(),
                Parameters = JObject.Parse(Messages.xq()),
                RequiresConfirmation = true,
                Category = Messages.xc(),
                HumanLabel = Messages.xR(),
            }, call => DeleteSubset(call.Arguments));
        }

        /// <summary>
        /// Fetches two element-name lists from the same dimension and hierarchy path and filters
        /// both with the same text, so the caller can set them side by side.
        /// </summary>
        private static async Task<ToolResult> CompareSubsets(JObject args)
        {
            var tm1 = CatalogTools.FindInstance((string)args[Messages.pE()]);
            if (tm1 == null)
                return ToolResult.Fail(Messages.qp());

            var dimName = (string)args[Messages.wc()];
            if (string.IsNullOrWhiteSpace(dimName))
                return ToolResult.Fail(Messages.akC());

            var hierarchyName = (string)args[Messages.wD()];
            // A blank hierarchy falls back to the dimension name, so a call that gives only the
            // dimension still builds a complete path.
            if (string.IsNullOrWhiteSpace(hierarchyName))
                hierarchyName = dimName;

            // Both names are escaped before being spliced into the path, and the two list requests
            // below differ only in the suffix they append to this shared base.
            var basePath = Messages.DG() + C.EscapeName(dimName) + Messages.Dg() + C.EscapeName(hierarchyName) + Messages.aPO();

            List<string> leftAll, rightAll;
            try
            {
                // Both lists are requested together.
                var leftTask = C.GetElementNamesAsync(tm1, basePath + Messages.aPU());
                var rightTask = C.GetElementNamesAsync(tm1, basePath + Messages.aPu());
                // Both requests are started before this await. If either fails, the
                // Tm1RequestException reaches the catch below, and no partial lists are returned.
                await Task.WhenAll(leftTask, rightTask);
                leftAll = leftTask.Result;
                rightAll = rightTask.Result;
            }
            catch (Tm1RequestException ex)
            {
                return ToolResult.Fail(Messages.qq() + ex.Message);
            }

            // The filter runs on the client after both full lists have arrived; the same filter
            // text, which may be null, is applied to each side.
            var filter = (string)args[Messages.qQ()];
            var leftNames = CatalogTools.FilterNames(leftAll, filter);
            var rightNames = CatalogTools.FilterNames(rightAll, filter);

            // Casting the lists to object picks JArray's single-content constructor, which adds
            // the list's items one by one. The flag becomes true when either filtered list holds
            // 100 or more names.
            return ToolResult.Ok(new JObject
            {
                [Messages.pE()] = tm1.Name,
                [Messages.wc()] = dimName,
                [Messages.wD()] = hierarchyName,
                [Messages.akD()] = new JArray((object)leftNames),
                [Messages.akd()] = new JArray((object)rightNames),
                [Messages.qr()] = leftNames.Count >= 100 || rightNames.Count >= 100,
            }.ToString(Formatting.None));
        }

        /// <summary>
        /// Lists up to 100 named objects from the server, optionally narrowed by a case-insensitive
        /// substring, with a few fields and a flattened list of nested names for each.
        /// </summary>
        private static async Task<ToolResult> ListElements(JObject args)
        {
            var tm1 = CatalogTools.FindInstance((string)args[Messages.pE()]);
            if (tm1 == null)
                return ToolResult.Fail(Messages.qp());

            JToken response;
            try
            {
                response = await C.GetJsonAsync(tm1, Messages.apJ());
            }
            catch (Tm1RequestException)
            {
                // Retried once against the alternative path before giving up.
                try
                {
                    response = await C.GetJsonAsync(tm1, Messages.apj());
                }
                catch (Tm1RequestException ex)
                {
                    return ToolResult.Fail(Messages.qq() + ex.Message);
                }
            }

            var contains = (string)args[Messages.qQ()];

            // Entries without a name are dropped before filtering. Matching is a case-insensitive
            // substring test, and sorting ignores case before the first 100 are kept. For example,
            // 250 matches return the first 100 in alphabetical order. Within each entry's nested
            // array, the path lookup is applied to every item and empty results are left out.
            var filtered = ((response[Messages.St()] as JArray) ?? new JArray()).OfType<JObject>()
                .Where(e => !string.IsNullOrEmpty((string)e[Messages.Bl()]))
                .Where(e => string.IsNullOrEmpty(contains)
                    || ((string)e[Messages.Bl()]).IndexOf(contains, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(e => (string)e[Messages.Bl()], StringComparer.OrdinalIgnoreCase)
                .Take(100)
                .Select(e => new JObject
                {
                    [Messages.y()] = e[Messages.Bl()],
                    [Messages.apC()] = e[Messages.apc()],
                    [Messages.apD()] = e[Messages.apd()],
                    [Messages.apE()] = e[Messages.ape()],
                    [Messages.akc()] = new JArray((object)((e[Messages.apF()] as JArray) ?? new JArray())
                        .Select(t => (string)t.SelectToken(Messages.apf()))
                        .Where(n => !string.IsNullOrEmpty(n))),
                })
                .ToList();

            // The count reports only the entries returned, at most 100, not the total number of
            // matches, so the flag is true exactly when the cap was reached.
            return ToolResult.Ok(new JObject
            {
                [Messages.pE()] = tm1.Name,
                [Messages.qR()] = filtered.Count,
                [Messages.qr()] = filtered.Count >= 100,
                [Messages.apK()] = new JArray((object)filtered),
            }.ToString(Formatting.None));
        }

        /// <summary>
        /// Returns the resolved object's own name rather than the caller's spelling, together with
        /// a projection of each typed property record.
        /// </summary>
        private static async Task<ToolResult> GetDimension(JObject args)
        {
            var tm1 = CatalogTools.FindInstance((string)args[Messages.pE()]);
            if (tm1 == null)
                return ToolResult.Fail(Messages.qp());

            var dimName = (string)args[Messages.ph()];
            if (string.IsNullOrWhiteSpace(dimName))
                return ToolResult.Fail(Messages.apk());

            JObject dimension;
            try
            {
                dimension = await ResolveDimension(tm1, dimName);
            }
            catch (Tm1RequestException ex)
            {
                return ExceptionResult(ex);
            }

            // GetProperties yields nothing when the object has no property array, so the result
            // then carries an empty list instead of failing.
            return ToolResult.Ok(new JObject
            {
                [Messages.pE()] = tm1.Name,
                [Messages.ph()] = dimension[Messages.Bl()],
                [Messages.xH()] = new JArray((object)GetProperties(dimension).Select(p => new JObject
                {
                    [Messages.y()] = p[Messages.Bl()],
                    [Messages.U()] = p[Messages.xT()],
                    [Messages.apG()] = p[Messages.mK()],
                    [Messages.apg()] = p[Messages.apH()],
                })),
            }.ToString(Formatting.None));
        }

        /// <summary>
        /// Order matters: resolve the object, validate and convert the supplied values, post them,
        /// then attach any log before judging the returned status.
        /// </summary>
        private static async Task<ToolResult> CreateSubset(JObject args)
        {
            var tm1 = CatalogTools.FindInstance((string)args[Messages.pE()]);
            if (tm1 == null)
                return ToolResult.Fail(Messages.qp());

            var dimName = (string)args[Messages.ph()];
            if (string.IsNullOrWhiteSpace(dimName))
                return ToolResult.Fail(Messages.apk());

            JObject dimension;
            try
            {
                dimension = await ResolveDimension(tm1, dimName);
            }
            catch (Tm1RequestException ex)
            {
                return ExceptionResult(ex);
            }

            // The server's spelling of the name is used from here on, both in the request path and
            // in every message and result.
            var resolvedName = (string)dimension[Messages.Bl()];

            JArray values;
            string error;
            // Validation fails before any request is sent, so an unknown property name or a value
            // that cannot be parsed never reaches the server.
            if (!TryMatchProperties(GetProperties(dimension), args[Messages.xH()] as JObject, out values, out error))
                return ToolResult.Fail(Messages.qq() + error);

            JToken response;
            try
            {
                // The request body holds only the converted values from TryMatchProperties, under
                // the same key the property records were read from.
                response = await C.SendRequestAsync(tm1,
                    Messages.aph() + C.EscapeName(resolvedName) + Messages.apQ(),
                    Method.POST,
                    new JObject { [Messages.xr()] = values });
            }
            catch (Tm1RequestException ex)
            {
                return ToolResult.Fail(Messages.apq() + resolvedName + Messages.apo() + ex.Message);
            }

            // A response without a status token falls back to a fixed value, so the status fields
            // below are never null.
            var status = (string)response.SelectToken(Messages.apR()) ?? Messages.Bj();

            var result = new JObject();
            result[Messages.pE()] = tm1.Name;
            result[Messages.ph()] = resolvedName;
            result[Messages.wN()] = status;
            result[Messages.xH()] = values;

            // When the server names a log for the run, its tail goes into the result.
            var logName = (string)response.SelectToken(Messages.apr());
            // The log is read before the status check so that a failed result still carries the
            // log excerpt.
            if (!string.IsNullOrEmpty(logName))
                result[Messages.apS()] = await ReadErrorLog(tm1, logName);

            // Two particular status values turn the call into a failure. The message then embeds
            // the whole result JSON, so the caller still sees the values sent and any log.
            if (status == Messages.aps() || status == Messages.apT())
                return ToolResult.Fail(Messages.apt() + resolvedName + Messages.apU() + status + Messages.aDK() + result.ToString(Formatting.None));

            return ToolResult.Ok(result.ToString(Formatting.None));
        }

        /// <summary>
        /// Resolves the caller's name against the server's list and posts an action with an empty
        /// body against the matched name.
        /// </summary>
        private static async Task<ToolResult> DeleteSubset(JObject args)
        {
            var tm1 = CatalogTools.FindInstance((string)args[Messages.pE()]);
            if (tm1 == null)
                return ToolResult.Fail(Messages.qp());

            var name = (string)args[Messages.pJ()];
            if (string.IsNullOrWhiteSpace(name))
                return ToolResult.Fail(Messages.apm());

            string match;
            try
            {
                var names = await C.GetElementNamesAsync(tm1, Messages.aPY());
                // When no match is found, the failure message is built from the caller's name and
                // the full list, and no request is sent.
                match = C.FindBestMatch(names, name);
                if (match == null)
                    return ToolResult.Fail(C.BuildResultMessage(Messages.pJ(), name, names));

                await C.SendRequestAsync(tm1,
                    Messages.apN() + C.EscapeName(match) + Messages.apn(),
                    Method.POST,
                    new JObject());
            }
            catch (Tm1RequestException ex)
            {
                return ToolResult.Fail(Messages.apO() + name + Messages.apo() + ex.Message);
            }

            // The result reports the matched name, which may differ from the caller's input, while
            // the error path above quotes the caller's input.
            return ToolResult.Ok(new JObject
            {
                [Messages.pE()] = tm1.Name,
                [Messages.pJ()] = match,
                [Messages.apP()] = Messages.app(),
            }.ToString(Formatting.None));
        }

        // The name is matched leniently against the server's list before the object is read.
        private static async Task<JObject> ResolveDimension(Instance tm1, string name)
        {
            // Both failure cases here throw Tm1RequestException, so callers handle a missing name,
            // a bad response and transport errors in one catch.
            var names = await C.GetElementNamesAsync(tm1, Messages.aPw());
            var match = C.FindBestMatch(names, name);
            if (match == null)
                throw new Tm1RequestException(C.BuildResultMessage(Messages.ph(), name, names));

            // A response that is not a JSON object is treated as a failure rather than returned as
            // null.
            var resolved = await C.GetJsonAsync(tm1, Messages.aph() + C.EscapeName(match) + Messages.apI()) as JObject;
            if (resolved == null)
                throw new Tm1RequestException(Messages.api() + match + Messages.xW());

            return resolved;
        }

        /// <summary>
        /// Keeps only object items from the property array, so null or scalar entries are skipped,
        /// and a missing array yields an empty sequence.
        /// </summary>
        private static IEnumerable<JObject> GetProperties(JObject dimension)
        {
            return ((dimension[Messages.xr()] as JArray) ?? new JArray()).OfType<JObject>();
        }

        /// <summary>
        /// Checks each supplied property against the record list by case-insensitive name and
        /// builds the values to send. A null properties object succeeds with an empty array. It
        /// stops at the first unknown name or unparsable number and returns false with an error
        /// text; loadable then holds only the items added before that point.
        /// </summary>
        internal static bool TryMatchProperties(IEnumerable<JObject> record, JObject properties, out JArray loadable, out string error)
        {
            loadable = new JArray();
            error = null;

            // The records are materialised once because every supplied property searches the whole
            // list again.
            var list = record.ToList();
            if (properties == null)
                return true;

            foreach (var p in properties.Properties())
            {
                // Matching ignores case, so two supplied keys that differ only in case both hit
                // the same record and add two items.
                var hit = list.FirstOrDefault(e => string.Equals((string)e[Messages.Bl()], p.Name, StringComparison.OrdinalIgnoreCase));
                if (hit == null)
                {
                    // The error lists every known record name so the caller can correct the
                    // spelling.
                    var have = list.Select(e => (string)e[Messages.Bl()]).ToList();
                    error = Messages.xS() + p.Name + Messages.xs() + (have.Count > 0 ? string.Join(Messages.CX(), have) : Messages.ni()) + Messages.Io();
                    return false;
                }

                if (string.Equals((string)hit[Messages.xT()], Messages.lw(), StringComparison.OrdinalIgnoreCase))
                {
                    double number;
                    // JSON numbers are re-serialised and parsed with the invariant culture. For
                    // example, 3 becomes 3.0 and the text "1.5" becomes 1.5, while "1,5" fails
                    // because thousands separators are not allowed. A JSON null casts to a null
                    // string, which fails the parse.
                    if (!double.TryParse(p.Value.Type == JTokenType.Integer || p.Value.Type == JTokenType.Float ? p.Value.ToString(Formatting.None) : (string)p.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                    {
                        error = Messages.xt() + (string)hit[Messages.Bl()] + Messages.xU() + p.Value?.ToString() + Messages.xu();
                        return false;
                    }
                    loadable.Add(new JObject { [Messages.Bl()] = (string)hit[Messages.Bl()], [Messages.mK()] = new JValue(number) });
                    continue;
                }
                // Other types keep string values as they are and store any other JSON value as its
                // compact text, so true is sent as "true".
                loadable.Add(new JObject { [Messages.Bl()] = (string)hit[Messages.Bl()], [Messages.mK()] = new JValue(p.Value.Type == JTokenType.String ? (string)p.Value : p.Value.ToString(Formatting.None)) });
            }

            return true;
        }

        /// <summary>
        /// Never throws: any failure while reading the log becomes a message string in the result,
        /// so a log problem cannot mask the outcome of the action.
        /// </summary>
        private static async Task<string> ReadErrorLog(Instance tm1, string name)
        {
            try
            {
                var text = await tm1.GetErrorLog(name) ?? Messages.Z();
                // A 5000-character log is cut to its first 3000 characters with a marker appended;
                // a log of 3000 characters or fewer is returned unchanged.
                return text.Length > ErrorLogMaxChars
                    ? text.Substring(0, ErrorLogMaxChars) + Messages.apL()
                    : text;
            }
            catch (Exception ex)
            {
                return Messages.apl() + name + Messages.apM() + ex.Message;
            }
        }

        private static ToolResult ExceptionResult(Exception ex)
        {
            // A message that already starts with the checked marker is passed through unchanged;
            // every other message gets the common prefix prepended.
            return ToolResult.Fail(ex.Message.StartsWith(Messages.xa(), StringComparison.Ordinal) ? ex.Message : Messages.qq() + ex.Message);
        }
    }
}
