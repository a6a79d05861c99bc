/*
 * One call of a tool that the model asks for: its id (answered by the tool message), the tool's
 * name and its JSON arguments, and the one-line summary the model wrote about it.
 */
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Tools
{
    public class ToolCall
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public JObject Arguments { get; set; }
        public string Summary { get; set; }
    }
}
