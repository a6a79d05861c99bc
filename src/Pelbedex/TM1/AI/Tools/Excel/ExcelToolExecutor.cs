/*
 * Keeps a registry of every spreadsheet tool and dispatches calls to it by name. The constructor
 * has each tool family register through AddTool, which stores the definition for GetTools and the
 * handler for ExecuteAsync.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;

namespace Pelbedex.TM1.AI.Tools.Excel
{
    /// <summary>
    /// Ejecuta herramientas sobre la hoja de cálculo. Cada familia de herramientas se registra
    /// en el constructor; aquí solo se despacha.
    /// </summary>
    public class ExcelToolExecutor : IToolExecutor
    {
        private readonly Dictionary<string, System.Func<ToolCall, Task<ToolResult>>> _handlers
            = new Dictionary<string, System.Func<ToolCall, Task<ToolResult>>>();
        private readonly List<ToolDefinition> _tools = new List<ToolDefinition>();

        public ExcelToolExecutor()
        {
            ToolFamily.Register(this, ReadTools.Register);
            ToolFamily.Register(this, ExploreTools.Register);
            ToolFamily.Register(this, WriteTools.Register);
            ToolFamily.Register(this, FormatTools.Register);
            ToolFamily.Register(this, ConditionalFormatTools.Register);
            ToolFamily.Register(this, AuditTools.Register);
            ToolFamily.Register(this, SheetTools.Register);
            ToolFamily.Register(this, ChartTools.Register);
            ToolFamily.Register(this, PdfExportTools.Register);
        }

        internal void AddTool(ToolDefinition def, System.Func<ToolCall, Task<ToolResult>> handler)
        {
            _tools.Add(def);
            // The indexer overwrites, so a repeated name keeps the last handler while both
            // definitions stay in _tools.
            _handlers[def.Name] = handler;
        }

        internal void Register(ToolDefinition def, System.Func<ToolCall, Task<ToolResult>> handler) => AddTool(def, handler);

        public IEnumerable<ToolDefinition> GetTools() => _tools;

        public Task<ToolResult> ExecuteAsync(ToolCall call)
        {
            // Lookup uses the default case-sensitive comparer; an unknown name returns a failed
            // result instead of throwing.
            if (!_handlers.TryGetValue(call.Name, out var handler))
                return Task.FromResult(ToolResult.Fail("Herramienta de Excel desconocida: " + call.Name));
            return handler(call);
        }

        /// <summary>
        /// Casts the Excel-DNA host object each call; callers use it from queued macro work.
        /// </summary>
        internal static Application GetExcelApplication() => (Application)ExcelDnaUtil.Application;

        internal static Application App => GetExcelApplication();

        internal static Application Excel() => GetExcelApplication();

        internal static Application GetApplication() => GetExcelApplication();
    }
}
