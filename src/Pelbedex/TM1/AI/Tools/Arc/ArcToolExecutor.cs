/*
 * Holds the table that maps tool names to handlers for the TM1 REST tools and dispatches calls by
 * name; GenericTool fills the table at construction through RegisterTool. The static helpers pick
 * an instance from Instances.Current for a handler and list the logged-in instance names.
 */
using Pelbedex.TM1.API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Pelbedex.TM1.AI.Tools.Arc
{
    /// <summary>
    /// Tools that call the TM1 REST API through a logged-in instance.
    /// </summary>
    public class ArcToolExecutor : IToolExecutor
    {
        private readonly Dictionary<string, Func<ToolCall, Task<ToolResult>>> _tool = new Dictionary<string, Func<ToolCall, Task<ToolResult>>>();
        private readonly List<ToolDefinition> _tools = new List<ToolDefinition>();

        public ArcToolExecutor()
        {
            GenericTool.Register(this);
        }

        internal void RegisterTool(ToolDefinition definition, Func<ToolCall, Task<ToolResult>> function)
        {
            _tools.Add(definition);
            // If a name is registered twice, the dictionary keeps the last handler.
            _tool[definition.Name] = function;
        }

        public IEnumerable<ToolDefinition> GetTools() => _tools;

        public Task<ToolResult> ExecuteAsync(ToolCall call)
        {
            // An unknown name returns a failed result instead of throwing.
            if (!_tool.TryGetValue(call.Name, out var function))
                return Task.FromResult(ToolResult.Fail("Unknown tool: " + call.Name));
            return function(call);
        }

        internal static Instance ResolveInstance(string instanceName)
        {
            if (Instances.Current == null || Instances.Current.Count() == 0)
                throw new Exception("There are no instances currently logged in TM1 Server");

            // When no name is given, the first entry of Instances.Current is used.
            if (string.IsNullOrEmpty(instanceName))
                return Instances.Current.First().Value;

            if (!Instances.Current.TryGetValue(instanceName, out var instance))
            {
                var names = string.Join(", ", Instances.Current.Select(kvp => kvp.Key));
                // The message lists every registered key so that the caller can retry with a valid
                // name.
                throw new Exception($"Instance '{instanceName}' is not logged in. Logged in instances: {names}");
            }
            return instance;
        }

        internal static string GetLoggedInInstanceNames()
        {
            if (Instances.Current == null)
                return "";
            // Unlike ResolveInstance, this lists only entries that are non-null and report
            // IsLoggedIn; the result is empty when there are none.
            var logged = Instances.Current.Where(kvp => kvp.Value != null && kvp.Value.IsLoggedIn);
            var names = string.Join(", ", logged.Select(kvp => kvp.Key));
            return string.IsNullOrEmpty(names) ? "" : names;
        }
    }
}
