/*
 * Maps each tool name to the executor that supplied it and to its definition, with one lock
 * guarding all three collections so callers on different threads see consistent state. Register
 * swaps an executor's old names for its current list. RefreshAsync reloads refreshable executors
 * outside the lock, then registers each again. ExecuteAsync finds the executor under the lock and
 * awaits it after releasing the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Pelbedex.TM1.AI.Tools
{
    public class ToolRegistry
    {
        private readonly object _lock = new object();
        private readonly List<IToolExecutor> _executors = new List<IToolExecutor>();
        private readonly Dictionary<string, IToolExecutor> _executorsByName = new Dictionary<string, IToolExecutor>();
        private readonly Dictionary<string, ToolDefinition> _definitionsByName = new Dictionary<string, ToolDefinition>();

        public void Register(IToolExecutor executor)
        {
            // Definitions are fetched before locking so a slow GetTools call doesn't block other
            // callers; a null list and entries with no name are dropped.
            var definitions = (executor.GetTools() ?? Enumerable.Empty<ToolDefinition>()).Where(d => d != null && !string.IsNullOrEmpty(d.Name)).ToList();
            lock (_lock)
            {
                if (!_executors.Contains(executor)) _executors.Add(executor);
                // Removes every name this executor held before, so tools it no longer lists
                // disappear; ToList copies the keys because the dictionaries change inside the
                // loop.
                foreach (var name in _executorsByName.Where(kv => ReferenceEquals(kv.Value, executor)).Select(kv => kv.Key).ToList())
                {
                    _executorsByName.Remove(name);
                    _definitionsByName.Remove(name);
                }
                foreach (var def in definitions)
                {
                    // When two executors list the same name, the later registration wins: if A and
                    // then B register "x", calls to "x" go to B.
                    _executorsByName[def.Name] = executor;
                    _definitionsByName[def.Name] = def;
                }
            }
        }

        /// <summary>
        /// Asks every registered executor that supports it to reload its definitions.
        /// Failures are logged and swallowed so one failing executor
        /// doesn't hide every other tool.
        /// </summary>
        public async Task RefreshAsync()
        {
            List<IRefreshableToolExecutor> refreshables;
            lock (_lock)
            {
                // Takes a snapshot so the awaits below run without holding the lock.
                refreshables = _executors.OfType<IRefreshableToolExecutor>().ToList();
            }
            foreach (var refreshable in refreshables)
            {
                try
                {
                    await refreshable.RefreshAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    try { AddIn.Warn(ex, Localization.Messages.aKR(), refreshable.GetType().Name); } catch { }
                }
                // Runs even after a failed refresh, so names match whatever the executor reports
                // now.
                Register(refreshable);
            }
        }

        public IEnumerable<ToolDefinition> GetSchemas()
        {
            lock (_lock)
            {
                // Returns a copy, so callers can enumerate it after the lock is released.
                return _definitionsByName.Values.ToList();
            }
        }

        public ToolDefinition GetDefinition(string name)
        {
            lock (_lock)
            {
                return name != null && _definitionsByName.TryGetValue(name, out var def) ? def : null;
            }
        }

        public async Task<ToolResult> ExecuteAsync(ToolCall call)
        {
            IToolExecutor executor;
            lock (_lock)
            {
                // A null call or a null name is treated as an unknown tool.
                executor = call != null && call.Name != null && _executorsByName.TryGetValue(call.Name, out var ex) ? ex : null;
            }
            if (executor == null)
                return ToolResult.Fail(Localization.Messages.aKq() + (call != null ? call.Name : Localization.Messages.Z()));
            return await executor.ExecuteAsync(call).ConfigureAwait(false);
        }
    }
}
