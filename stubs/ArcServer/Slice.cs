// Stands in for Arc's assistant: POST /slice as a plain language model whose reply is computed from the request, and GET /model.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ArcServer
{
    static class Slice
    {
        public const string ModelName = "Arc stand-in";

        /// <summary>
        /// Answers the conversation of the request (the payload of the add-in's ArcAiClient):
        /// tool results of the latest round are reported back in text; a user text that asks to
        /// call, use or run a tool of the request's list gets a call of that tool, with the
        /// key=value pairs of the text that name its parameters as arguments; any other text is
        /// echoed.
        /// </summary>
        [Route("POST /slice")]
        static void Answer(Exchange e)
        {
            JObject request = JObject.Parse(Payload(e));
            string text = (string)request["messages"]?["text"] ?? "";
            var reply = new JObject { ["content"] = null, ["toolCalls"] = new JArray() };

            if (request["followupMessages"] is JArray rounds && rounds.Count > 0)
            {
                reply["content"] = string.Join("\n", rounds.Last()["toolMessages"].Select(m => (string)m["name"] + " returned: " + (string)m["content"]));
            }
            else if (Called(request["tools"] as JArray, text) is JObject tool)
            {
                var arguments = new JObject();
                JObject properties = tool["parameters"]?["properties"] as JObject;
                foreach (Match m in Regex.Matches(text, "(\\w+)=(\"[^\"]*\"|\\S+)"))
                    if (properties?[m.Groups[1].Value] != null)
                        arguments[m.Groups[1].Value] = m.Groups[2].Value.Trim('"');
                reply["toolCalls"] = new JArray(new JObject
                {
                    ["id"] = "call_" + Guid.NewGuid().ToString("N"),
                    ["name"] = tool["name"],
                    ["arguments"] = arguments.ToString(Formatting.None),
                });
            }
            else
            {
                reply["content"] = "You said: " + text;
            }
            e.Body = reply.ToString(Formatting.None);
        }

        [Route("GET /model")]
        static void Model(Exchange e)
        {
            e.Body = new JObject { ["AILLMName"] = ModelName }.ToString(Formatting.None);
        }

        // The tool of the list that the text asks for by name ("call x", "use x", "run x").
        static JObject Called(JArray tools, string text)
        {
            return tools?.OfType<JObject>().FirstOrDefault(t =>
                Regex.IsMatch(text, "\\b(call|use|run)\\s+" + Regex.Escape((string)t["name"]) + "\\b", RegexOptions.IgnoreCase));
        }

        // The JSON of the request: the body itself, or the "text" field of a multipart form (a message with attachments).
        static string Payload(Exchange e)
        {
            string type = e.Request.ContentType ?? "";
            int b = type.IndexOf("boundary=", StringComparison.Ordinal);
            if (b < 0)
                return e.Text;
            string boundary = "--" + type.Substring(b + 9).Trim('"');
            string part = e.Text.Split(new[] { boundary }, StringSplitOptions.None).First(p => p.Contains("name=\"text\""));
            return part.Substring(part.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4).TrimEnd('\r', '\n');
        }
    }
}
