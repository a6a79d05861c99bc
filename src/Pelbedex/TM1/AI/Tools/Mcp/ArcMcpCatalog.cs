/*
 * What the ARC session's MCP gateway offers: its servers with their state, and the tools of the
 * connected ones, each named mcp_<server>__<tool>.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Tools.Mcp
{
    public class ArcMcpCatalog
    {
        public bool Disabled { get; set; }

        public List<ArcMcpServerStatus> Servers { get; set; } = new List<ArcMcpServerStatus>();

        public List<ArcMcpTool> Tools { get; set; } = new List<ArcMcpTool>();

        /// <summary>The server whose tool prefix the name starts with, or null.</summary>
        public ArcMcpServerStatus FindServerForTool(string toolName)
        {
            return Servers.FirstOrDefault(s => toolName.StartsWith(ArcMcpClient.ToolPrefix(s.Name), System.StringComparison.Ordinal));
        }
    }

    public class ArcMcpServerStatus
    {
        public string Name { get; set; }
        public string Label { get; set; }
        /// <summary>"server" when connected for everyone, "user" when each session connects it with its own key.</summary>
        public string Scope { get; set; }
        public bool Healthy { get; set; }
        public bool Enabled { get; set; }
        public bool UserConfigurable { get; set; }
    }

    public class ArcMcpTool
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public JObject InputSchema { get; set; }
        public JObject Annotations { get; set; }
    }
}
