/*
 * Holds the inputs for one chat request as plain settable properties: the message list, optional
 * tool definitions, a model name, and sampling limits. No property validates or copies what it is
 * given.
 */
using System.Collections.Generic;

namespace Pelbedex.TM1.AI.Chat
{
    public class ChatRequest
    {
        private List<ChatMessage> messages;
        private List<Pelbedex.TM1.AI.Tools.ToolDefinition> tools;
        private string model;
        /// <summary>
        /// Temperature starts at 1 and MaxTokens at 2048 unless a caller sets them, while Messages
        /// and Tools start as null.
        /// </summary>
        private float temperature = 1f;
        private int maxTokens = 2048;

        public List<ChatMessage> Messages
        {
            get  { return this.messages; }
            set  { this.messages = value; }
        }

        public List<Pelbedex.TM1.AI.Tools.ToolDefinition> Tools
        {
            get  { return this.tools; }
            set  { this.tools = value; }
        }

        public string Model
        {
            get  { return this.model; }
            set  { this.model = value; }
        }

        public float Temperature
        {
            get  { return this.temperature; }
            set  { this.temperature = value; }
        }

        public int MaxTokens
        {
            get  { return this.maxTokens; }
            set  { this.maxTokens = value; }
        }
    }
}
