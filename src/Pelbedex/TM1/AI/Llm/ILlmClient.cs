/*
 * Declares a chat client. ChatAsync returns one ChatResponse, while ChatStreamAsync also passes
 * text deltas to onTextDelta. Both accept an optional cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pelbedex.TM1.AI.Chat;
using Pelbedex.TM1.AI.Tools;

namespace Pelbedex.TM1.AI.Llm
{
    public interface ILlmClient
    {
        Task<ChatResponse> ChatAsync(ChatRequest request, CancellationToken ct = default(CancellationToken));
        Task<ChatResponse> ChatStreamAsync(ChatRequest request, Action<string> onTextDelta, CancellationToken ct = default(CancellationToken));
    }
}
