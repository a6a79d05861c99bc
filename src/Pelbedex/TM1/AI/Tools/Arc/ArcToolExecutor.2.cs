/*
 * Keeps a table of tool definitions and async handlers, filled by GenericTool.Register when the
 * executor is constructed, and sends each ToolCall to the handler registered under its Name. An
 * unknown name produces a failed ToolResult instead of an exception. The two static helpers read
 * Instances.Current: handlers call PickInstance to resolve a target instance, and
 * FirstLoggedInInstance joins the keys of instances that are logged in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Pelbedex.TM1.API;

namespace Pelbedex.TM1.AI.Tools.Arc
{
    /// <summary>
    /// tool executor for TM1 REST tools; registers <see cref="GenericTool"/>.
    /// </summary>
    public class ArcToolExecutor : IToolExecutor
    {
        /// <summary>
        /// Keyed by definition name, so registering a name again replaces its handler, while
        /// _definitions keeps both definitions.
        /// </summary>
        private readonly Dictionary<string, Func<ToolCall, Task<ToolResult>>> _handlers
            = new Dictionary<string, Func<ToolCall, Task<ToolResult>>>();
        private readonly List<ToolDefinition> _definitions = new List<ToolDefinition>();

        public ArcToolExecutor()
        {
            // Registration runs in the constructor, so GetTools returns the tools as soon as the
            // executor exists.
            GenericTool.Register(this);
        }

        internal void Register(ToolDefinition def, Func<ToolCall, Task<ToolResult>> handler)
        {
            _definitions.Add(def);
            _handlers[def.Name] = handler;
        }

        public IEnumerable<ToolDefinition> GetTools() => _definitions;

        public Task<ToolResult> ExecuteAsync(ToolCall call)
        {
            // Lookup uses the default ordinal comparer, so the call name must match the registered
            // name exactly, including case.
            if (_handlers.TryGetValue(call.Name, out var h)) return h(call);
            return Task.FromResult(ToolResult.Fail(abo.aic.aAg() + call.Name));
        }

        internal static Instance PickInstance(string instanceName)
        {
            if (Instances.Current == null || Instances.Current.Count() == 0)
                throw new Exception(abo.aic.aAH());
            if (string.IsNullOrEmpty(instanceName))
                return Instances.Current.First().Value;
            if (!Instances.Current.TryGetValue(instanceName, out var inst))
            {
                // The error message lists every available instance key, joined with the
                // abo.aic.CV() separator.
                var available = string.Join(abo.aic.CV(), Instances.Current.Select(i => i.Key));
                throw new Exception(abo.aic.aAh() + instanceName + abo.aic.aAI() + available);
            }
            return inst;
        }

        internal static string FirstLoggedInInstance()
        {
            if (Instances.Current == null) return abo.aic.XR();
            // Joins the keys of all non-null, logged-in instances. It returns abo.aic.XR() when
            // there are none or when Instances.Current is null.
            var names = string.Join(abo.aic.CV(),
                Instances.Current.Where(kv => kv.Value != null && kv.Value.IsLoggedIn)
                                  .Select(kv => kv.Key));
            return !string.IsNullOrEmpty(names) ? names : abo.aic.XR();
        }
    }
}
