/*
 * Keeps an ordered chat transcript that callers append to, clear, or trim to a rough token budget
 * through the exposed live list.
 */
using System.Collections.Generic;

namespace Pelbedex.TM1.AI.Chat {
    public class ChatHistory {
        public List<ChatMessage> Messages {
            get {
                return _messages;
            }
        }

        private readonly List<ChatMessage> _messages = new List<ChatMessage>();

        public void Append(ChatMessage m) {
            Messages.Add(m);
        }
        public void Clear() {
            Messages.Clear();
        }

        // Approximate trim using chars/4, keeping the system message and dropping the oldest messages.
        public void TrimToApproximateTokens(int maxTokens) {
            int total = 0;
            for (int i = 0; i < Messages.Count; i++) {
                total += (Messages[i].Content ?? "").Length / 4;
            }
            // Message 0 is kept only if its role is System; e.g. System 400 chars, then 800 and
            // 400 chars total 100+200+100=400, and maxTokens 250 removes the 800-char message,
            // leaving 200.
            int first = (Messages.Count > 0 && Messages[0].Role == ChatRole.System) ? 1 : 0;
            while (total > maxTokens && Messages.Count > first) {
                total -= (Messages[first].Content ?? "").Length / 4;
                Messages.RemoveAt(first);
            }
        }
    }
}
