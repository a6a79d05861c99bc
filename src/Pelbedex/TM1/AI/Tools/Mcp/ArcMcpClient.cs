/*
 * The client of the ARC session's MCP gateway: JSON-RPC requests (initialize, tools/list,
 * tools/call) posted to {arcUrl}/mcp under the session token. A JSON-RPC error or a failed
 * request arrives as ArcMcpException carrying the gateway's message.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace Pelbedex.TM1.AI.Tools.Mcp
{
    public interface IArcMcpClient
    {
        Task<ArcMcpCatalog> GetCatalogAsync();

        Task ConnectAsync(string serverName, string apiKey);

        /// <summary>The raw JSON of the tool's CallToolResult.</summary>
        Task<string> CallToolAsync(string name, JObject arguments);
    }

    public class ArcMcpClient : IArcMcpClient
    {
        private readonly string url;
        private readonly string token;
        private int nextId;

        public ArcMcpClient(string url, string token)
        {
            this.url = url;
            this.token = token;
        }

        public static string NewSessionToken() => Guid.NewGuid().ToString("N");

        /// <summary>The start of the names of a server's tools: mcp_&lt;server&gt;__.</summary>
        public static string ToolPrefix(string serverName) => "mcp_" + serverName + "__";

        /// <summary>The gateway's servers (from initialize) and the tools of the connected ones (from tools/list).</summary>
        public async Task<ArcMcpCatalog> GetCatalogAsync()
        {
            JToken init = await SendAsync("initialize", new JObject());
            JToken list = await SendAsync("tools/list", new JObject());
            return new ArcMcpCatalog
            {
                Disabled = (bool?)init["disabled"] ?? false,
                Servers = init["servers"]?.ToObject<System.Collections.Generic.List<ArcMcpServerStatus>>() ?? new System.Collections.Generic.List<ArcMcpServerStatus>(),
                Tools = list["tools"]?.ToObject<System.Collections.Generic.List<ArcMcpTool>>() ?? new System.Collections.Generic.List<ArcMcpTool>()
            };
        }

        /// <summary>Connects one server of the gateway to this session with its API key.</summary>
        public Task ConnectAsync(string serverName, string apiKey)
        {
            return SendAsync("initialize", new JObject { ["server"] = serverName, ["apiKey"] = apiKey });
        }

        public async Task<string> CallToolAsync(string name, JObject arguments)
        {
            JToken result = await SendAsync("tools/call", new JObject { ["name"] = name, ["arguments"] = arguments ?? new JObject() });
            return result.ToString(Formatting.None);
        }

        private async Task<JToken> SendAsync(string method, JObject parameters)
        {
            var request = new RestRequest("mcp", Method.POST);
            request.AddHeader("Mcp-Session-Id", token);
            JObject body = new JObject { ["jsonrpc"] = "2.0", ["id"] = ++nextId, ["method"] = method, ["params"] = parameters };
            request.AddParameter("application/json", body.ToString(Formatting.None), ParameterType.RequestBody);
            IRestResponse response = await new RestClient(url).ExecuteAsync(request);
            if (!response.IsSuccessful)
                throw new ArcMcpException("The ARC MCP gateway at " + url + " is unavailable: " + (response.ErrorMessage ?? (int)response.StatusCode + " " + response.Content));
            JObject reply = JObject.Parse(response.Content);
            if (reply["error"] is JObject error)
                throw new ArcMcpException((string)error["message"]);
            return reply["result"] ?? new JObject();
        }
    }

    public class ArcMcpException : Exception
    {
        public ArcMcpException(string message) : base(message) { }
    }
}
