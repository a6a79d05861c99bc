// Stands in for Arc's MCP gateway: POST /mcp as JSON-RPC (initialize, tools/list, tools/call) with one server-wide server, "tools", whose tools echo a text and add numbers.
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ArcServer
{
    static class Mcp
    {
        static readonly JArray Servers = JArray.Parse("[{name:'tools',label:'Arc tools',scope:'server',healthy:true,enabled:true,userConfigurable:false}]");

        static readonly JArray Tools = JArray.Parse(@"[
            {name:'mcp_tools__echo',description:'Answers its text.',inputSchema:{type:'object',properties:{text:{type:'string'}},required:['text']},annotations:{readOnlyHint:true}},
            {name:'mcp_tools__add',description:'Adds the numbers.',inputSchema:{type:'object',properties:{numbers:{type:'array',items:{type:'number'}}},required:['numbers']},annotations:{readOnlyHint:false}}]");

        [Route("POST /mcp")]
        static void Answer(Exchange e)
        {
            JObject request = JObject.Parse(e.Text);
            JObject parameters = request["params"] as JObject ?? new JObject();
            Program.Record("mcp", (string)request["method"] + " " + e.Request.Headers["Mcp-Session-Id"]);
            var reply = new JObject { ["jsonrpc"] = "2.0", ["id"] = request["id"] };
            switch ((string)request["method"])
            {
                case "initialize":
                    if (parameters["server"] != null && !Servers.Any(s => (string)s["name"] == (string)parameters["server"]))
                        reply["error"] = Error("Unknown MCP server " + parameters["server"]);
                    else
                        reply["result"] = new JObject { ["protocolVersion"] = "2025-06-18", ["serverInfo"] = new JObject { ["name"] = "Arc stand-in" }, ["servers"] = Servers, ["disabled"] = false };
                    break;
                case "tools/list":
                    reply["result"] = new JObject { ["tools"] = Tools };
                    break;
                case "tools/call":
                    JObject arguments = parameters["arguments"] as JObject ?? new JObject();
                    switch ((string)parameters["name"])
                    {
                        case "mcp_tools__echo":
                            reply["result"] = Result((string)arguments["text"] ?? "", false);
                            break;
                        case "mcp_tools__add":
                            JArray numbers = arguments["numbers"] as JArray;
                            reply["result"] = numbers == null || numbers.Any(n => n.Type != JTokenType.Integer && n.Type != JTokenType.Float)
                                ? Result("numbers must be an array of numbers", true)
                                : Result(numbers.Sum(n => (double)n).ToString(System.Globalization.CultureInfo.InvariantCulture), false);
                            break;
                        default:
                            reply["error"] = Error("Unknown tool " + parameters["name"]);
                            break;
                    }
                    break;
                default:
                    reply["error"] = new JObject { ["code"] = -32601, ["message"] = "Method not found: " + request["method"] };
                    break;
            }
            e.Body = reply.ToString(Formatting.None);
        }

        static JObject Result(string text, bool isError)
        {
            return new JObject { ["content"] = new JArray(new JObject { ["type"] = "text", ["text"] = text }), ["isError"] = isError };
        }

        static JObject Error(string message)
        {
            return new JObject { ["code"] = -32602, ["message"] = message };
        }
    }
}
