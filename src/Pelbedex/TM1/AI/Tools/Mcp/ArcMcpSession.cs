/*
 * The connected ARC session as the MCP tools see it: the token the gateway knows the session by,
 * and the API keys with which its servers are connected.
 */
using System.Collections.Generic;

namespace Pelbedex.TM1.AI.Tools.Mcp
{
    public class ArcMcpSession
    {
        public string Token { get; set; }

        public Dictionary<string, string> ApiKeys { get; set; } = new Dictionary<string, string>();

        /// <summary>The server's key, or an empty string.</summary>
        public string GetApiKey(string server)
        {
            return server != null && ApiKeys.TryGetValue(server, out string key) ? key : string.Empty;
        }
    }
}
