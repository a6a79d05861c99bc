using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ExcelDna.Integration;

namespace Pelbedex.TM1.AI.Tools.Excel
{
    /// <summary>Host-side IToolExecutor that inspects and mutates the user's open Excel workbook.</summary>
    public class ExcelToolExecutor : IToolExecutor
    {
        // Tool implementations register themselves by calling RegisterTool during construction
        // so that GetTools() and ExecuteAsync stay in sync.
        private readonly Dictionary<string, Func<ToolCall, Task<ToolResult>>> _executors = new Dictionary<string, Func<ToolCall, Task<ToolResult>>>();
        private readonly List<ToolDefinition> _definitions = new List<ToolDefinition>();

        /// <summary>
        /// Registration order sets the order of GetTools; a later tool with the same name replaces
        /// the earlier one's executor but keeps both definitions.
        /// </summary>
        public ExcelToolExecutor()
        {
            ReadTools.Register(this);
            ExploreTools.Register(this);
            WriteTools.Register(this);
            FormatTools.Register(this);
            ConditionalFormatTools.Register(this);
            AuditTools.Register(this);
        }

        /// <summary>Register a tool's manifest entry and its execute function together so the two
        /// can never drift.</summary>
        internal void RegisterTool(ToolDefinition definition, Func<ToolCall, Task<ToolResult>> exec)
        {
            _definitions.Add(definition);
            _executors[definition.Name] = exec;
        }

        public IEnumerable<ToolDefinition> GetTools()
        {
            return _definitions;
        }

        public Task<ToolResult> ExecuteAsync(ToolCall call)
        {
            if (!_executors.TryGetValue(call.Name, out var exec))
            {
                // Unknown names come back as a failed result, never an exception, so the chat loop
                // can report them.
                return Task.FromResult(ToolResult.Fail(Loc.ToolErrorUnknownToolPrefix + call.Name));
            }
            return exec(call);
        }

        /// <summary>Returns the Excel Application exposed by ExcelDNA.</summary>
        internal static global::Microsoft.Office.Interop.Excel.Application App
        {
            // This casts the ExcelDna application object on every access; callers touch it only
            // inside queued macros on Excel's thread.
            get => (global::Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;
        }
    }
}
