/*
 * Carries one chat reply: its text, the reason generation stopped, and any tool calls requested.
 */
using System.Collections.Generic;

namespace Pelbedex.TM1.AI.Chat
{
    public class ChatResponse
    {
        private string text;
        private string finishReason;
        /// <summary>
        /// Starts as an empty list so callers can iterate or add without a null check, though the
        /// setter accepts null.
        /// </summary>
        private List<Pelbedex.TM1.AI.Tools.ToolCall> toolCalls = new List<Pelbedex.TM1.AI.Tools.ToolCall>();

        public string Text
        {
            get  { return this.text; }
            set  { this.text = value; }
        }

        public List<Pelbedex.TM1.AI.Tools.ToolCall> ToolCalls
        {
            get  { return this.toolCalls; }
            set  { this.toolCalls = value; }
        }

        public string FinishReason
        {
            get  { return finishReason; }
            set  { finishReason = value; }
        }
    }
}
