/*
 * Defines the chat message shape and a history list that drops the oldest messages once a rough
 * token estimate goes over a budget.
 */
using System.Collections.Generic;
using Pelbedex.TM1.AI.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Chat
{
    // A single message in the conversation.
    //   Role      — who wrote it
    //   Content   — text of the message
    //   ToolCallId — populated only on Tool role; matches the `Id` of the
    //     Assistant's ToolCall that this result answers.
    //   ToolCalls — populated only on Assistant role when the model elected
    //     to invoke one or more tools. Absent / empty otherwise.
    //   IsSynthetic — a loop-injected message, not something the user typed.
    public class ChatMessage
    {
        public ChatRole Role { get; set; }
        public string Content { get; set; }
        public string ToolCallId { get; set; }
        public List<ToolCall> ToolCalls { get; set; }
        public bool IsSynthetic { get; set; }
    }

    public class ChatHistory
    {
        private readonly List<ChatMessage> _messages = new List<ChatMessage>();
        /// <summary>
        /// Exposes the live list, so callers that add or remove through it bypass Append and
        /// directly change what trimming sees.
        /// </summary>
        public List<ChatMessage> Messages => _messages;

        public void Append(ChatMessage m) => Messages.Add(m);
        public void Clear() => Messages.Clear();

        public void TrimToApproximateTokens(int maxTokens)
        {
            // Very crude token estimate (chars / 4).
            int running = 0;
            // Each message's length is divided by 4 separately, so three 10-character messages
            // count 2 each, 6 in total.
            for (int i = 0; i < Messages.Count; i++)
                running += (Messages[i].Content?.Length ?? 0) / 4;

            int idx = 0;
            const int systemOffset = 0;
            // A system message at index 0 is never removed, because trimming starts right after
            // it.
            if (Messages.Count > 0 && Messages[0].Role == ChatRole.System)
                idx = systemOffset + 1;

            // Removes the oldest messages first and stops once under budget, or when only the
            // protected system message is left, even if the total is still over.
            while (running > maxTokens && Messages.Count > idx)
            {
                running -= (Messages[idx].Content?.Length ?? 0) / 4;
                Messages.RemoveAt(idx);
            }
        }
    }
}
