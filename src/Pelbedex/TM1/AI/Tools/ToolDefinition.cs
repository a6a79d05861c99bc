/*
 * A tool offered to the model: name, description and JSON schema of its parameters, whether a
 * call asks the user first, its category and the label shown while it runs.
 */
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Tools
{
    public class ToolDefinition
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public JObject Parameters { get; set; }
        public bool RequiresConfirmation { get; set; }
        public string Category { get; set; }
        public string HumanLabel { get; set; }
    }
}
