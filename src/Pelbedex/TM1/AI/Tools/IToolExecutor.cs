/*
 * Declares a tool provider that lists its tool definitions and runs one tool call asynchronously
 * into a result.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Pelbedex.TM1.AI.Tools
{
    public interface IToolExecutor
    {
        IEnumerable<ToolDefinition> GetTools();
        Task<ToolResult> ExecuteAsync(ToolCall call);
    }
}
