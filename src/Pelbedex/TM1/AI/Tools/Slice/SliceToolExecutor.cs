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
            ToolFamily.Register(this, FormulaTools.Register);
            ToolFamily.Register(this, ActiveFormTools.Register);
            ToolFamily.Register(this, CatalogTools.Register);
            ToolFamily.Register(this, RefreshTools.Register);
            ToolFamily.Register(this, DrillThroughTools.Register);
            ToolFamily.Register(this, CrossDrillTools.Register);
            ToolFamily.Register(this, ActiveFormStructureTools.Register);
            ToolFamily.Register(this, AfAddDescendantsTool.Register);
            ToolFamily.Register(this, AfAddSectionTool.Register);
            ToolFamily.Register(this, ResolveElementTool.Register);
            ToolFamily.Register(this, ConditionalFormatTool.Register);
            ToolFamily.Register(this, FormToolHandlers.RegisterSliceTools);
            ToolFamily.Register(this, AfAxisEditor.Register);
            ToolFamily.Register(this, AfSetTitleTool.Register);
            ToolFamily.Register(this, AfSetSubsetTool.Register);
            ToolFamily.Register(this, AfPivotTool.Register);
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
