/*
 * Defines an async yes-or-no check that receives a tool call together with that tool's definition.
 */
using System.Threading.Tasks;
using Pelbedex.TM1.AI.Tools;

namespace Pelbedex.TM1.AI.Chat
{
    public interface IConfirmationCallback
    {
        Task<bool> ConfirmAsync(ToolCall call, ToolDefinition def);
    }
}
