/*
 * Maps tool names to handler delegates and serves tool calls against a server explorer page. The
 * constructor passes itself to two tool groups, which call RegisterTool for each tool;
 * ExecuteAsync finds the handler by name and runs it on the thread pool. Handlers reach the server
 * through RunToolAsync, which admits one operation at a time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pelbedex.TM1.AI.Agent;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Tools.Explorer
{
    /// <summary>
    /// IToolExecutor backed by a live ServerExplorerPage.
    /// Tool calls are serialised through a SemaphoreSlim so only one
    /// MDX/object call executes at a time.
    /// </summary>
    public class ExplorerToolExecutor : IToolExecutor
    {
        private readonly IServerExplorerPage _page;
        private readonly Dictionary<string, Func<ToolCall, Task<ToolResult>>> _handlers
            = new Dictionary<string, Func<ToolCall, Task<ToolResult>>>();
        private readonly List<ToolDefinition> _definitions = new List<ToolDefinition>();
        /// <summary>
        /// Initial and maximum count of 1 make this a mutex that can be awaited.
        /// </summary>
        private readonly SemaphoreSlim _mdxSemaphore = new SemaphoreSlim(1, 1);

        public ExplorerToolExecutor(IServerExplorerPage page)
        {
            _page = page;

            // Register all built-in tool groups
            ToolFamily.Register(this, ExplorerTools.Register);
            ToolFamily.Register(this, Tm1ObjectTools.Register);
        }

        internal void RegisterTool(ToolDefinition definition, Func<ToolCall, Task<ToolResult>> handler)
        {
            _definitions.Add(definition);
            // A repeated name replaces the earlier handler, but both definitions stay in the list
            // GetTools returns.
            _handlers[definition.Name] = handler;
        }

        // ────────────────────────────────────────────────────────────
        // IToolExecutor
        // ────────────────────────────────────────────────────────────

        public IEnumerable<ToolDefinition> GetTools() => _definitions;

        public Task<ToolResult> ExecuteAsync(ToolCall call)
        {
            // An unknown name yields an already-completed failed result, with the name appended to
            // the localized prefix.
            if (!_handlers.TryGetValue(call.Name, out var handler))
                return Task.FromResult(ToolResult.Fail(Localization.Messages.Exec_UnknownTool() + call.Name));

            // Run on thread-pool so async TM1 calls can await
            return Task.Run(() => handler(call));
        }

        // ────────────────────────────────────────────────────────────
        // Serialised TM1 access (used by tool implementations)
        // ────────────────────────────────────────────────────────────

        internal async Task<JToken> RunToolAsync(string operation, bool fromMdx, TimeSpan timeout)
        {
            await _mdxSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                return await _page.RunAsync(operation, fromMdx, timeout).ConfigureAwait(false);
            }
            finally
            {
                // Releasing in finally keeps one throwing call from blocking every later call.
                _mdxSemaphore.Release();
            }
        }
    }
}
