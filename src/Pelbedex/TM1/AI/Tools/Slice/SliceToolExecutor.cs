/*
 * Collects the locally run assistant tools into one registry and dispatches named tool calls to
 * them. The constructor has each tool group register its definitions and handlers through
 * RegisterTool. GetTools exposes the definitions gathered that way, and ExecuteAsync looks up the
 * handler by the call's name. An unknown name yields a failed result rather than an exception.
 */
using Pelbedex.TM1;
using Pelbedex.TM1.AI.Tools.MdxForm;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Addin;
using App.ButtonMigration;
using Pelbedex.TM1.AI.Tools;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    /// <summary>
    /// Executes client-side tool functions locally.
    /// </summary>
    public class SliceToolExecutor : IToolExecutor
    {
        /// <summary>
        /// Keyed by tool name with the default ordinal, case-sensitive comparer, so a call's name
        /// must match a registered name exactly.
        /// </summary>
        private readonly Dictionary<string, Func<ToolCall, Task<ToolResult>>> _handlers =
            new Dictionary<string, Func<ToolCall, Task<ToolResult>>>();
        private readonly List<ToolDefinition> _tools = new List<ToolDefinition>();

        /// <summary>
        /// Order matters here: a later group that registers a name already in use replaces the
        /// earlier definition and handler.
        /// </summary>
        public SliceToolExecutor()
        {
            Family(FormulaTools.Register);
            Family(ActiveFormTools.Register);
            Family(CatalogTools.Register);
            Family(RefreshTools.Register);
            Family(DrillThroughTools.Register);
            Family(CrossDrillTools.Register);
            Family(ActiveFormStructureTools.Register);
            Family(AfAddDescendantsTool.Register);
            Family(AfAddSectionTool.Register);
            Family(ResolveElementTool.Register);
            Family(ConditionalFormatTool.Register);
            Family(FormToolHandlers.RegisterSliceTools);
            Family(AfAxisEditor.Register);
            Family(AfSetTitleTool.Register);
            Family(AfSetSubsetTool.Register);
            Family(AfPivotTool.Register);
        }

        /// <summary>Runs one family's registration; a family that stops (a tool name or schema that is a hidden text) is logged and the others still register.</summary>
        private void Family(System.Action<SliceToolExecutor> register)
        {
            try { register(this); }
            catch (System.Exception ex) { AddIn.Error(ex, "Tool family {0} did not register", register.Method.DeclaringType.Name); }
        }

        internal void RegisterTool(ToolDefinition definition, Func<ToolCall, Task<ToolResult>> handler)
        {
            // Removing any same-named definition first keeps the list at one entry per name, in
            // step with the handler dictionary.
            _tools.RemoveAll(t => t.Name == definition.Name);
            _tools.Add(definition);
            _handlers[definition.Name] = handler;
        }

        internal void Register(ToolDefinition definition, Func<ToolCall, Task<ToolResult>> handler) => RegisterTool(definition, handler);

        internal void Add(ToolDefinition definition, Func<ToolCall, Task<ToolResult>> handler) => RegisterTool(definition, handler);

        public IEnumerable<ToolDefinition> GetTools()
        {
            return _tools;
        }

        public Task<ToolResult> ExecuteAsync(ToolCall call)
        {
            if (!_handlers.TryGetValue(call.Name, out Func<ToolCall, Task<ToolResult>> handler))
            {
                return Task.FromResult(ToolResult.Fail("Unknown local tool: " + call.Name));
            }

            return handler(call);
        }
    }
}
