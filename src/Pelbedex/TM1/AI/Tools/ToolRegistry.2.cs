using System.Collections.Generic;
using System.Threading.Tasks;

namespace Pelbedex.TM1.AI.Tools
{
    /// <summary>
    /// Aggregates tools from multiple executors, exposes schemas to the LLM
    /// and routes tool calls by name.
    /// </summary>
    public class ToolRegistry
    {
        /// <summary>
        /// Executors are kept in registration order even though routing uses only the name maps.
        /// </summary>
        private readonly List<IToolExecutor> executors = new List<IToolExecutor>();
        private readonly Dictionary<string, IToolExecutor> byName = new Dictionary<string, IToolExecutor>();
        private readonly Dictionary<string, ToolDefinition> schemasByName = new Dictionary<string, ToolDefinition>();

        public void Register(IToolExecutor executor)
        {
            this.executors.Add(executor);
            foreach (var definition in executor.GetTools())
            {
                // Indexer assignment means a later executor declaring the same tool name silently
                // takes over routing and schema; no duplicate check or exception.
                this.byName[definition.Name] = executor;
                this.schemasByName[definition.Name] = definition;
            }
        }

        /// <summary>Returns every registered tool definition.</summary>
        public IEnumerable<ToolDefinition> GetSchemas() => this.schemasByName.Values;

        /// <summary>Returns the definition for a single tool name, or null.</summary>
        public ToolDefinition GetDefinition(string name)
        {
            // TryGetValue throws on a null name instead of returning null.
            return this.schemasByName.TryGetValue(name, out var definition) ? definition : null;
        }

        public async Task<ToolResult> ExecuteAsync(ToolCall call)
        {
            // A call with a null name throws here rather than reporting an unknown tool.
            if (!this.byName.TryGetValue(call.Name, out var executor))
            {
                return ToolResult.Fail("Unknown tool: " + call.Name);
            }

            return await executor.ExecuteAsync(call);
        }
    }
}
