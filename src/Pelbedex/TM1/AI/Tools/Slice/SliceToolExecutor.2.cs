using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    /// <summary>Add-in side IToolExecutor implementation for slice tools.</summary>
    public class SliceToolExecutor : IToolExecutor
    {
        // Tool implementations register themselves by calling RegisterTool during construction
        // so that GetTools() and ExecuteAsync stay in sync.
        private readonly Dictionary<string, Func<ToolCall, Task<ToolResult>>> _executors = new Dictionary<string, Func<ToolCall, Task<ToolResult>>>();
        private readonly List<ToolDefinition> _definitions = new List<ToolDefinition>();

        /// <summary>
        /// Registration order is the order GetTools reports definitions, because they are appended
        /// to a list as each Register call runs.
        /// </summary>
        public SliceToolExecutor()
        {
            FormulaTools.Register(this);
            ActiveFormTools.Register(this);
            CatalogTools.Register(this);
            RefreshTools.Register(this);
            DrillThroughTools.Register(this);
            CrossDrillTools.Register(this);
            ActiveFormStructureTools.Register(this);
            AfAxisEditor.Register(this);
            AfSetTitleTool.Register(this);
            AfSetSubsetTool.Register(this);
            AfPivotTool.Register(this);
            AfAddDescendantsTool.Register(this);
            ResolveElementTool.Register(this);
            ConditionalFormatTool.Register(this);
        }

        /// <summary>Register a tool executor — single point so the dispatcher and definitions can't drift.
        /// Definitions and executors are paired at registration; GetTools and ExecuteAsync read from the
        /// same maps.</summary>
        internal void RegisterTool(ToolDefinition definition, Func<ToolCall, Task<ToolResult>> exec)
        {
            _definitions.Add(definition);
            // A duplicate name keeps both definitions in the list, but only the last executor
            // registered under that name is dispatched.
            _executors[definition.Name] = exec;
        }

        public IEnumerable<ToolDefinition> GetTools()
        {
            return _definitions;
        }

        public Task<ToolResult> ExecuteAsync(ToolCall call)
        {
            // Lookup is by exact, case-sensitive name; any name never registered fails with a
            // result instead of throwing.
            if (!_executors.TryGetValue(call.Name, out var exec))
            {
                return Task.FromResult(ToolResult.Fail("Unknown tool: " + call.Name));
            }
            // The executor's own task is returned as is, so its exceptions and failures reach the
            // caller unchanged.
            return exec(call);
        }
    }
}
