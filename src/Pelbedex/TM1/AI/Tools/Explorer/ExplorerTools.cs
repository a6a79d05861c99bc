/*
 * Turns an assistant tool call into an opened tab in the explorer page. Execute finds the
 * instance, and BuildOpenRequestAsync checks each name against the server's own lists, keeping the
 * server's spelling; when nothing fits, it throws a Tm1RequestException that lists the candidates.
 * BuildScript then puts the resolved page kind and parameters, as a literal, in front of the fixed
 * PageScript, which the executor runs in the page. That script checks the instance login and the
 * object again before opening the tab. Errors from either stage come back as failed tool results
 * prefixed with ERROR:.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Pelbedex.TM1.API;
using Pelbedex.TM1.AI.Tools.Slice;
using App.ButtonMigration;
using Tm1Rest = App.ButtonMigration.AgentToolHelpers;

namespace Pelbedex.TM1.AI.Tools.Explorer
{
    /// <summary>
    /// The slice-side agent tool for opening things in Server Explorer.
    ///
    /// The AI only picks a target and a name; the fixed script below is the reviewed code that
    /// opens the tab. The model never chooses a page or writes script of its own.
    ///
    /// The target has to be a name the instance actually has. The name is checked against the
    /// instance before anything is opened, and the script checks for the object again before it
    /// opens the tab, so a wrong guess reports back instead of showing a broken tab.
    /// </summary>
    public static class ExplorerTools
    {
        /// <summary>
        /// Returned when CatalogTools.FindInstance gives no instance for the requested name. It
        /// already carries the ERROR: prefix that ToolFailure adds to other messages.
        /// </summary>
        const string ErrorNotConnected = "ERROR: no logged-in TM1 instance in Slice. Ask the user to connect via Server Explorer first.";

        /// <summary>
        /// Runs in the page after the request literal that BuildScript puts in front of it, so
        /// request must already be defined, and it uses the injector, angular and _ in scope there.
        /// Instance names compare case-insensitively, and the page's own spelling is written back
        /// before the existence check. The exists call gets a copy of the parameters, so the object
        /// later passed to $tabs.open is not shared with it. Errors 401, 403, 502 and
        /// 'requiresAdmin' become readable rejections; any other error is rejected unchanged.
        /// </summary>
        const string PageScript = "\n  var $rootScope = injector.get('$rootScope');\n  var $q = injector.get('$q');\n  var $tm1 = injector.get('$tm1');\n  var $tabs = injector.get('$tabs');\n  function same(a, b) { return String(a || '').toLowerCase() === String(b || '').toLowerCase(); }\n  var instance = _.find(_.values($rootScope.instances || {}), function (i) { return same(i.Name, request.parameters.instance); });\n  var notLoggedIn = 'You are not logged in to ' + request.parameters.instance + ' in the Server Explorer. Log in there, then ask again.';\n  if (!instance) return $q.reject('The Server Explorer does not list the TM1 instance ' + request.parameters.instance + '.');\n  if (!instance.isLoggedIn) return $q.reject(notLoggedIn);\n  request.parameters.instance = instance.Name;\n  return $tm1.exists(request.page, angular.copy(request.parameters)).then(function () {\n    $tabs.open(request.page, request.parameters);\n    return { opened: true };\n  }, function (error) {\n    if (error === 401) return $q.reject(notLoggedIn);\n    if (error === 403) return $q.reject('Opening this in Arc needs a valid Arc licence (see License Management in the Server Explorer).');\n    if (error === 'requiresAdmin') return $q.reject('Only TM1 administrators can open this.');\n    if (error === 502) return $q.reject('The TM1 server ' + instance.Name + ' is not available.');\n    return $q.reject(error);\n  });\n";

        // How long to wait for the page to answer a verification request. The page may not have
        // loaded yet, and we want to say so rather than hang the chat.
        static readonly TimeSpan PageTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Adds the open_in_server_explorer tool to the executor. The handler reads only the call's
        /// Arguments.
        /// </summary>
        public static void Register(ExplorerToolExecutor exec)
        {
            // The schema requires only instance and target. The name fields for each kind are
            // optional here, and Require enforces them inside BuildOpenRequestAsync.
            exec.RegisterTool(
                new ToolDefinition
                {
                    Name = "open_in_server_explorer",
                    Description = "Opens a cube, view, dimension, subset, process or chore in Server Explorer, in a new Arc tab. " +
                                  "Set 'target' to the kind of thing the user asks to open and pass its name in the field named after that kind; a view also needs 'cube', and a subset also needs 'dimension' (and optionally 'hierarchy'). " +
                                  "Pass names as they exist on the instance. " +
                                  "If you are not sure of the exact name, call list_catalog or describe_object first and pick from what comes back. " +
                                  "Opening pops a tab in the Server Explorer window; only call it when the user asked to open or to see something, not to answer a question about it.",
                    Parameters = JObject.Parse("{\"type\":\"object\",\"properties\":{\"instance\":{\"type\":\"string\",\"description\":\"TM1 instance name. Use the active one if the user did not say.\"},\"target\":{\"type\":\"string\",\"enum\":[\"cube\",\"view\",\"dimension\",\"subset\",\"process\",\"chore\"],\"description\":\"What kind of thing to open.\"},\"cube\":{\"type\":\"string\",\"description\":\"Cube name, for a cube or a view.\"},\"view\":{\"type\":\"string\",\"description\":\"View name.\"},\"dimension\":{\"type\":\"string\",\"description\":\"Dimension name, for a dimension or a subset.\"},\"hierarchy\":{\"type\":\"string\",\"description\":\"Hierarchy name. Defaults to the dimension's own hierarchy.\"},\"subset\":{\"type\":\"string\",\"description\":\"Subset name.\"},\"process\":{\"type\":\"string\",\"description\":\"Process name.\"},\"chore\":{\"type\":\"string\",\"description\":\"Chore name.\"}},\"required\":[\"instance\",\"target\"]}"),
                    RequiresConfirmation = false,
                    Category = "Server Explorer",
                    HumanLabel = "Open in Server Explorer"
                },
                c => Execute(exec, c.Arguments));
        }

        /// <summary>
        /// Works in three stages, and each can end the call with a failure: the instance lookup,
        /// resolving the names against the server, and running the page script within PageTimeout.
        /// Only Tm1RequestException and ServerExplorerException become failed results; any other
        /// exception goes up to the caller.
        /// </summary>
        static async Task<ToolResult> Execute(ExplorerToolExecutor exec, JObject args)
        {
            Instance inst = CatalogTools.FindInstance((string)args["instance"]);
            if (inst == null)
                return ToolResult.Fail(ErrorNotConnected);

            // A null target becomes an empty string, which falls to the default case and returns
            // the list of valid targets. Trimming and lower-casing let ' View ' match 'view'.
            string target = ((string)args["target"] ?? "").Trim().ToLowerInvariant();

            OpenRequest request;
            try { request = await BuildOpenRequestAsync(inst, target, args); }
            catch (Tm1RequestException ex) { return ToolFailure(ex.Message); }

            try
            {
                // Success is reported only when this call returns without throwing; the value the
                // script resolves with is not read.
                await exec.RunToolAsync(BuildScript(request), true, PageTimeout);
            }
            catch (ServerExplorerException ex) { return ToolFailure(ex.Message); }

            // The summary uses the names returned by the lookups, not the raw arguments. For
            // example, if FindBestMatch maps 'sales' to 'Sales', the result reports cube 'Sales'.
            return ToolResult.Ok(new JObject
            {
                ["opened"] = request.Summary,
                ["instance"] = inst.Name,
                ["status"] = "opened"
            }.ToString(Newtonsoft.Json.Formatting.None));
        }

        // ------------------------------------------------------------------------
        // Targets.
        // ------------------------------------------------------------------------

        internal class OpenRequest
        {
            /// <summary>
            /// The page the script opens; always the same as the target kind, for example 'view'.
            /// </summary>
            public string Kind;
            /// <summary>
            /// The values handed to the page; CreateRequest always adds instance.
            /// </summary>
            public JObject Parameters;
            /// <summary>
            /// Readable description returned under 'opened' in the tool result.
            /// </summary>
            public string Summary;
        }

        /// <summary>
        /// Resolves every name the chosen kind needs, in dependency order: a view's cube before the
        /// view, and a subset's dimension and hierarchy before the subset, because the later
        /// lookups put the earlier resolved names into their paths. Any failed lookup throws
        /// Tm1RequestException, which Execute turns into a failed result.
        /// </summary>
        internal static async Task<OpenRequest> BuildOpenRequestAsync(Instance inst, string kind, JObject args)
        {
            switch (kind)
            {
                case "view":
                {
                    string cube = await FindCube(inst, Require(args, "cube", "view"));
                    string viewName = Require(args, "view", "view");
                    // Built from the resolved cube name, not the raw argument.
                    string path = "Cubes('" + Tm1Rest.EscapeName(cube) + "')/";
                    // Public and private views are fetched at the same time and searched as one
                    // list. Public names come first in the combined list, and that is the order
                    // FindBestMatch and BuildResultMessage receive them in.
                    Task<List<string>> publicViews = Tm1Rest.GetElementNamesAsync(inst, path + "Views");
                    Task<List<string>> privateViews = Tm1Rest.GetElementNamesAsync(inst, path + "PrivateViews");
                    await Task.WhenAll(publicViews, privateViews);
                    List<string> views = publicViews.Result.Concat(privateViews.Result).ToList();
                    string view = Tm1Rest.FindBestMatch(views, viewName);
                    if (view == null)
                        throw new Tm1RequestException(Tm1Rest.BuildResultMessage("view in cube '" + cube + "'", viewName, views));
                    // For example, cube 'Sales' and view 'Default' give parameters name 'Sales'
                    // and view 'Default', and the summary view 'Default' of cube 'Sales'.
                    return CreateRequest("view", inst, new JObject { ["name"] = cube, ["view"] = view }, "view '" + view + "' of cube '" + cube + "'");
                }

                case "cube":
                {
                    string cube = await FindCube(inst, Require(args, "cube", "cube"));
                    return CreateRequest("cube", inst, new JObject { ["name"] = cube }, "cube '" + cube + "'");
                }

                case "dimension":
                {
                    string dimension = await FindDimension(inst, Require(args, "dimension", "dimension"));
                    // When no hierarchy is given, the dimension name itself is looked up as the
                    // hierarchy; see FindHierarchy.
                    string hierarchy = await FindHierarchy(inst, dimension, (string)args["hierarchy"]);
                    return CreateRequest("dimension", inst, new JObject { ["name"] = dimension, ["hierarchy"] = hierarchy },
                        "dimension '" + dimension + "'" + (hierarchy == dimension ? "" : ", hierarchy '" + hierarchy + "'"));
                }

                case "subset":
                {
                    // Resolves the dimension and hierarchy the same way as for a dimension target;
                    // the subset name is checked only after both succeed.
                    string dimension = await FindDimension(inst, Require(args, "dimension", "subset"));
                    string hierarchy = await FindHierarchy(inst, dimension, (string)args["hierarchy"]);
                    string subsetName = Require(args, "subset", "subset");
                    string path = "Dimensions('" + Tm1Rest.EscapeName(dimension) + "')/Hierarchies('" + Tm1Rest.EscapeName(hierarchy) + "')/";
                    // As with views, the public and private subsets of the resolved hierarchy are
                    // read in parallel and matched as one list.
                    Task<List<string>> publicSubsets = Tm1Rest.GetElementNamesAsync(inst, path + "Subsets");
                    Task<List<string>> privateSubsets = Tm1Rest.GetElementNamesAsync(inst, path + "PrivateSubsets");
                    await Task.WhenAll(publicSubsets, privateSubsets);
                    List<string> subsets = publicSubsets.Result.Concat(privateSubsets.Result).ToList();
                    string subset = Tm1Rest.FindBestMatch(subsets, subsetName);
                    if (subset == null)
                        throw new Tm1RequestException(Tm1Rest.BuildResultMessage("subset in dimension '" + dimension + "'", subsetName, subsets));
                    return CreateRequest("subset", inst, new JObject { ["name"] = dimension, ["hierarchy"] = hierarchy, ["subset"] = subset },
                        "subset '" + subset + "' of dimension '" + dimension + "'");
                }

                case "process":
                {
                    // Processes and chores are top-level lists, so a single FindMatch is enough.
                    string process = await FindMatch(inst, "Processes", "process", Require(args, "process", "process"));
                    return CreateRequest("process", inst, new JObject { ["name"] = process }, "process '" + process + "'");
                }

                case "chore":
                {
                    string chore = await FindMatch(inst, "Chores", "chore", Require(args, "chore", "chore"));
                    return CreateRequest("chore", inst, new JObject { ["name"] = chore }, "chore '" + chore + "'");
                }

                default:
                    // Reached for any other text, including an empty target.
                    throw new Tm1RequestException("Unknown target. Use one of: cube, view, dimension, subset, process, chore.");
            }
        }

        /// <summary>
        /// Writes the resolved instance name into the parameters, changing the JObject passed in.
        /// The page script uses this value to find the instance.
        /// </summary>
        static OpenRequest CreateRequest(string kind, Instance inst, JObject parameters, string summary)
        {
            parameters["instance"] = inst.Name;
            return new OpenRequest
            {
                Kind = kind,
                Parameters = parameters,
                Summary = summary
            };
        }

        /// <summary>
        /// Reads a required string argument and returns it trimmed. A null, empty or
        /// whitespace-only value throws with the field and target kind named; for example, a
        /// missing cube for a view gives Missing 'cube': it is needed to open a view.
        /// </summary>
        static string Require(JObject args, string field, string what)
        {
            string v = (string)args[field];
            if (string.IsNullOrWhiteSpace(v)) throw new Tm1RequestException("Missing '" + field + "': it is needed to open a " + what + ".");
            return v.Trim();
        }

        static Task<string> FindCube(Instance inst, string name)
        {
            return FindMatch(inst, "Cubes", "cube", name);
        }

        static Task<string> FindDimension(Instance inst, string name)
        {
            return FindMatch(inst, "Dimensions", "dimension", name);
        }

        static Task<string> FindHierarchy(Instance inst, string dimension, string hierarchy)
        {
            // A blank hierarchy falls back to the dimension name, which is the dimension's own
            // hierarchy as the schema description says. The path to the list uses the resolved
            // dimension name.
            return FindMatch(inst, "Dimensions('" + Tm1Rest.EscapeName(dimension) + "')/Hierarchies", "hierarchy in dimension '" + dimension + "'", string.IsNullOrWhiteSpace(hierarchy) ? dimension : hierarchy.Trim());
        }

        /// <summary>
        /// Fetches the names under listKey and returns the one FindBestMatch picks for lookupValue.
        /// When it picks none, the exception message is built from the label, the requested value
        /// and the full list of candidates.
        /// </summary>
        static async Task<string> FindMatch(Instance inst, string listKey, string label, string lookupValue)
        {
            List<string> names = await Tm1Rest.GetElementNamesAsync(inst, listKey);
            string found = Tm1Rest.FindBestMatch(names, lookupValue);
            if (found == null)
                throw new Tm1RequestException(Tm1Rest.BuildResultMessage(label, lookupValue, names));
            return found;
        }

        static ToolResult ToolFailure(string message)
        {
            // The ordinal prefix check prevents a doubled prefix: 'ERROR: x' is kept as it is,
            // while 'Cube not found' becomes 'ERROR: Cube not found'.
            return ToolResult.Fail(message.StartsWith("ERROR:", StringComparison.Ordinal) ? message : "ERROR: " + message);
        }

        internal static string BuildScript(OpenRequest request)
        {
            // Puts the request object in front of PageScript as a literal built by
            // ArcPageScript.Literal, so only data changes between runs while the script body stays
            // fixed.
            JObject payload = new JObject { ["page"] = request.Kind, ["parameters"] = request.Parameters };
            return "  var request = " + ArcPageScript.Literal(payload) + ";" + PageScript;
        }
    }

    /// <summary>
    /// A fault that ends the run, which the confirmation prompts treat like a decline.
    /// </summary>
    public class ServerExplorerException : Exception
    {
        /// <summary>
        /// Execute catches this type around the page script run and returns its message as a failed
        /// result.
        /// </summary>
        public ServerExplorerException(string message) : base(message) { }
        public ServerExplorerException(string message, Exception inner) : base(message, inner) { }
    }
}
