/*
 * Carries one chat turn: its role, text, and optional tool-call data, plus a flag marking it
 * synthetic.
 */
using System.Collections.Generic;
using Pelbedex.TM1.AI.Tools;

namespace Pelbedex.TM1.AI.Chat {
    public class ChatMessage {
        public ChatRole Role { get; set; }
        public string Content { get; set; }
        public string ToolCallId { get; set; }
        public List<ToolCall> ToolCalls { get; set; }
        public bool IsSynthetic { get; set; }
    }
}
