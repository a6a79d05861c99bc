/*
 * Talks to an arc server's assistant endpoint over HTTP. ChatAsync flattens a ChatRequest into one
 * JSON payload with BuildPayload and attaches it with AddBody, either as a raw body or as a
 * multipart form. It then posts the request and turns the JSON reply into a ChatResponse with
 * ParseResponse; ChatStreamAsync wraps the same call. ArcModelInfo separately probes two GET
 * endpoints for the model name with a short timeout and swallows every failure. LlmClientFactory
 * checks the URL before building a client and supplies the message shown when the server reports
 * the assistant as disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Pelbedex.TM1.AI.Chat;
using Pelbedex.TM1.AI.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace Pelbedex.TM1.AI.Llm
{
    /// <summary>
    /// Holds only the base URL, and every call builds its own RestClient, so an instance keeps no
    /// connection or conversation state between calls.
    /// </summary>
    public class ArcAiClient : ILlmClient
    {
        // The endpoint path of the route the arc module registers
        private const string _slicePath = "slice";

        // Generous ceiling so a hung server cannot block the assistant forever.
        private const int _chatTimeoutMs = 600_000;

        /// <summary>
        /// Marker searched for in a 401 body, to tell a disabled assistant apart from other
        /// authorization failures.
        /// </summary>
        private const string AssistantDisabledMessage = "Arc Assistant is disabled";

        // arc base URL
        private readonly string _arcUrl;

        /// <summary>
        /// Rejects a null or empty URL up front, so later calls can build a RestClient from _arcUrl
        /// without checking it again.
        /// </summary>
        public ArcAiClient(string arcUrl)
        {
            if (string.IsNullOrEmpty(arcUrl))
                throw new ArgumentException("The Slice Assistant requires an arc URL.", nameof(arcUrl));
            _arcUrl = arcUrl;
        }

        // ---------- ILlmClient ----------
        public async Task<ChatResponse> ChatAsync(ChatRequest request, CancellationToken ct = default)
        {
            var payload = BuildPayload(request);

            // With this timeout of 600,000 ms, the timeout error below reports 600 seconds.
            var client = new RestClient(_arcUrl) { Timeout = _chatTimeoutMs };
            var req = new RestRequest(_slicePath, Method.POST);
            req.AddHeader("Content-Type", "text/plain");
            // request?.Attachments is null when request is null, so a null request is sent as a
            // plain body carrying an empty conversation.
            AddBody(req, payload, request?.Attachments);

            var resp = await client.ExecuteAsync(req, ct);
            // Turns a cancellation seen after ExecuteAsync returns into OperationCanceledException
            // before any status handling, so a cancelled call is not reported as a server error.
            ct.ThrowIfCancellationRequested();

            // Timeouts are checked before IsSuccessful so that they get their own message instead
            // of the generic status error.
            if (resp.ResponseStatus == ResponseStatus.TimedOut)
                throw new Exception(
                    $"Arc Error 10, Owin Error - The server {_arcUrl} timed out after {_chatTimeoutMs / 1000} seconds. No response received.");

            if (!resp.IsSuccessful)
            {
                // Only a 401 whose body contains the disabled marker maps to the factory's
                // unavailable message; any other 401 falls through to the generic error with
                // status and body.
                if (resp.StatusCode == HttpStatusCode.Unauthorized
                    && resp.Content != null
                    && resp.Content.Contains(AssistantDisabledMessage))
                    throw new Exception(LlmClientFactory.AssistantUnavailableMessage(_arcUrl));

                string detail = string.IsNullOrWhiteSpace(resp.Content)
                    ? ""
                    : " Details: " + resp.Content.Trim();
                throw new Exception(
                    $"The AI server at {_arcUrl} returned an error: {(int)resp.StatusCode} {resp.StatusDescription}{detail}");
            }

            // A successful response carrying malformed JSON lets the parse exception from
            // ParseResponse reach the caller.
            return ParseResponse(resp.Content);
        }

        // The endpoint replies with a single JSON body, so we just call ChatAsync and push
        // the full reply through the delta callback in one go.
        public async Task<ChatResponse> ChatStreamAsync(ChatRequest request,
            Action<string> onTextDelta, CancellationToken ct = default)
        {
            ChatResponse result = await ChatAsync(request, ct);
            // The callback fires at most once, with the whole text, and not at all for a reply
            // that has tool calls but empty text.
            if (onTextDelta != null && !string.IsNullOrEmpty(result.Text))
                onTextDelta(result.Text);
            return result;
        }

        // Attach the request body: the JSON as the raw body when there are no attachments,
        // otherwise a multipart form with the JSON in a `text` field and one file part per attachment.
        public static void AddBody(RestRequest req, JObject payload, IList<ChatAttachment> attachments)
        {
            // Serialised without indentation in both branches, so the JSON is the same whether it
            // travels as the raw body or as a form field.
            string text = payload.ToString(Formatting.None);

            if (attachments == null || attachments.Count == 0)
            {
                req.AddParameter("text/plain", text, ParameterType.RequestBody);
                return;
            }

            // Forces a multipart form; every file part uses the field name file and is added in
            // attachment order.
            req.AlwaysMultipartFormData = true;
            req.AddParameter("text", text, ParameterType.GetOrPost);
            foreach (var a in attachments)
                req.AddFile("file", a.Bytes, a.Name, a.ContentType);
        }

        // ---------- marshalling ----------
        public static JObject BuildPayload(ChatRequest request)
        {
            // Splits the conversation into four parts: the joined system text, the final user
            // message as messages.text, earlier plain turns in toolMessages, and tool-call rounds
            // in followupMessages. A null request yields a payload with empty text and no history.
            var messages = request?.Messages ?? new List<ChatMessage>();
            var systemParts = new List<string>();
            var toolMessages = new JArray();
            var followupMessages = new JArray();
            string userText = "";
            int lastUserIndex = -1;
            int lastNonSyntheticUserIndex = -1;
            // Scans backwards: lastUserIndex is the newest user message of any kind, and
            // lastNonSyntheticUserIndex is the newest typed one, where the scan stops. For
            // example, [system, typed user 1, assistant with calls 2, tool 3, synthetic user 4]
            // gives 4 and 1; with no typed user the second index stays -1.
            for (int j = messages.Count - 1; j >= 0; j--)
            {
                if (messages[j].Role == ChatRole.User)
                {
                    if (lastUserIndex < 0)
                        lastUserIndex = j;
                    if (!messages[j].IsSynthetic)
                    {
                        lastNonSyntheticUserIndex = j;
                        break;
                    }
                }
            }

            for (int i = 0; i < messages.Count; i++)
            {
                ChatMessage m = messages[i];
                if (m.Role == ChatRole.System)
                {
                    if (!string.IsNullOrWhiteSpace(m.Content))
                        systemParts.Add(m.Content);
                    continue;
                }

                // The newest user message, synthetic or typed, is never repeated in toolMessages.
                if (i == lastUserIndex)
                {
                    // Hoist the final user message out of the history; it is sent via messages.text.
                    userText = m.Content ?? "";
                    continue;
                }

                if (m.Role == ChatRole.Assistant
                    && m.ToolCalls != null
                    && m.ToolCalls.Count > 0)
                {
                    // The text of a tool-calling assistant turn always goes into toolMessages,
                    // even when its tool round is not sent as a follow-up.
                    if (!string.IsNullOrWhiteSpace(m.Content))
                        toolMessages.Add(new JObject {
                            ["role"]    = "assistant",
                            ["content"] = m.Content,
                        });

                    int k = i + 1;
                    // k starts just after the assistant message and comes back one past the last
                    // consecutive tool result.
                    JObject followups = BuildFollowupMessages(messages, m, ref k);
                    // Only tool rounds after the last typed user message are sent as follow-ups.
                    if (i > lastNonSyntheticUserIndex)
                        followupMessages.Add(followups);
                    // Setting i to k - 1 lets the loop's i++ land on the first message after the
                    // tool results, so those results are not visited again and dropped as stray
                    // Tool messages. In the example above, k goes from 3 to 4, i becomes 3, and
                    // the loop resumes at 4.
                    i = k - 1;
                    continue;
                }

                // Tool results outside a tool-call block and empty messages are not replayed.
                if (m.Role == ChatRole.Tool)
                    continue;
                if (string.IsNullOrWhiteSpace(m.Content))
                    continue;

                toolMessages.Add(new JObject {
                    ["role"]    = m.Role == ChatRole.Assistant ? "assistant" : "user",
                    ["content"] = m.Content,
                });
            }

            // followupLength always equals the number of follow-up rounds, and it is sent as 0
            // when there are none, even though followupMessages is then left out.
            var body = new JObject
            {
                ["messages"] = new JObject { ["text"] = userText },
                ["tools"] = "auto",
                ["tool_choice"] = request != null ? request.Temperature : 1.0f,
                ["followupLength"] = followupMessages.Count,
            };
            if (toolMessages.Count > 0)
                body["toolMessages"] = toolMessages;
            if (followupMessages.Count > 0)
                body["followupMessages"] = followupMessages;

            // A non-empty tool list replaces the auto value set above; with no usable tools the
            // field stays the string auto.
            JArray tools = ToToolArray(request);
            if (tools.Count > 0)
                body["tools"] = tools;
            if (systemParts.Count > 0)
                body["systemPrompt"] = new JObject { ["text"] = string.Join("\n\n", systemParts) };

            return body;
        }

        // Serialise an assistant tool_call block + the run of consecutive tool results that follow.
        private static JObject BuildFollowupMessages(List<ChatMessage> all,
            ChatMessage assistant, ref int nextIndex)
        {
            // A later call with the same id overwrites an earlier one, and a null id maps to the
            // empty string, which matches the lookup for results whose ToolCallId is null.
            var calls = new Dictionary<string, string>();   // toolCallId → toolName
            var toolCalls = new JArray();
            foreach (ToolCall call in assistant.ToolCalls)
            {
                if (call == null) continue;
                string id = call.Id ?? "";
                calls[id] = call.Name ?? "";
                // Arguments go out as a compact JSON string; a call without arguments sends an
                // empty object.
                toolCalls.Add(new JObject
                {
                    ["id"] = id,
                    ["name"] = call.Name ?? "",
                    ["arguments"] = call.Arguments != null ? call.Arguments.ToString(Formatting.None) : "{}",
                });
            }

            var toolMessages = new JArray();
            // Takes only the unbroken run of Tool messages right after the assistant message; the
            // first non-tool message ends the round and is left to the caller's loop.
            while (nextIndex < all.Count && all[nextIndex].Role == ChatRole.Tool)
            {
                ChatMessage result = all[nextIndex];
                string callId = result.ToolCallId ?? "";
                // A result whose id matches no call in this block is still sent, with an empty
                // name.
                toolMessages.Add(new JObject
                {
                    ["tool_call_id"] = callId,
                    ["name"] = calls.TryGetValue(callId, out string toolName) ? toolName : "",
                    ["content"] = result.Content ?? "",
                });
                nextIndex++;
            }

            return new JObject { ["toolCalls"] = toolCalls, ["toolMessages"] = toolMessages };
        }

        // Convert the generic ToolDefinition list to the server's {name, description, parameters} shape.
        private static JArray ToToolArray(ChatRequest request)
        {
            var tools = new JArray();
            if (request == null || request.Tools == null) return tools;

            foreach (var t in request.Tools)
            {
                // Null or unnamed definitions are skipped rather than sent with an empty name.
                if (t == null || string.IsNullOrEmpty(t.Name)) continue;
                tools.Add(new JObject {
                    ["name"]        = t.Name,
                    ["description"] = t.Description ?? "",
                    ["parameters"]  = EnsureSchemaShape(t.Parameters),
                });
            }
            return tools;
        }

        // Guarantee JSON Schema's "type": "object" + "properties": {}.
        private static JObject EnsureSchemaShape(JObject body)
        {
            if (body == null || body.Count == 0)
                return new JObject { ["type"] = "object", ["properties"] = new JObject() };

            // Works on a deep copy, so the caller's schema object is never changed. For example,
            // {"properties":{"x":{}}} comes back with "type":"object" added, while a type that is
            // present and not null is kept as it is.
            JObject sch = (JObject)body.DeepClone();
            if (sch["type"] == null || sch["type"].Type == JTokenType.Null)
                sch["type"] = "object";
            if (sch["properties"] == null)
                sch["properties"] = new JObject();

            return sch;
        }

        public static ChatResponse ParseResponse(string content)
        {
            var result = new ChatResponse();
            // Empty or whitespace content returns before FinishReason is set, with no text and no
            // tool calls.
            if (string.IsNullOrWhiteSpace(content)) return result;

            var root = JObject.Parse(content);
            result.Text = (string)root["content"] ?? "";

            if (root["toolCalls"] is JArray calls)
            {
                foreach (var c in calls)
                {
                    string name = (string)c["name"];
                    // Calls without a name are dropped, so FinishReason reflects only named calls.
                    if (string.IsNullOrEmpty(name)) continue;
                    result.ToolCalls.Add(new ToolCall
                    {
                        Id = (string)c["id"],
                        Name = name,
                        Arguments = ParseArguments((string)c["arguments"]),
                    });
                }
            }

            result.FinishReason = result.ToolCalls.Count > 0 ? "tool_calls" : "stop";
            return result;
        }

        private static JObject ParseArguments(string raw)
        {
            // Arguments arrive as a JSON string; an empty or unparseable string becomes an empty
            // object, so a bad argument string does not fail the whole reply.
            if (string.IsNullOrWhiteSpace(raw)) return new JObject();
            try { return JObject.Parse(raw); }
            catch (JsonException) { return new JObject(); }
        }
    }

    /// <summary>
    /// Model discovery never throws for network or parse problems; callers get null and must treat
    /// the model name as unknown.
    /// </summary>
    public static class ArcModelInfo
    {
        private const int _modelDiscoveryTimeoutMs = 5_000; // a probe must fail fast
        private const string _modelAlias = "AILLMName";

        public static async Task<string> GetModelNameAsync(string arcUrl)
        {
            if (string.IsNullOrWhiteSpace(arcUrl)) return null;
            // Tries model first and then llm-status; the first endpoint that yields a non-blank
            // name wins, so a full miss can take up to two 5-second timeouts.
            foreach (string endpoint in new[] { "model", "llm-status" })
            {
                string model = await GetAsyncInternal(arcUrl, endpoint);
                if (model != null)
                {
                    return model;
                }
            }
            return null;
        }

        // Parses the arc module's JSON output into the model name.
        // Returns the model on success, null if the field is absent/blank/unparseable.
        public static string ParseModelName(string json)
        {
            try
            {
                // A missing field casts to null; any parse failure, including null json, is caught
                // below.
                string name = (string)JObject.Parse(json)[_modelAlias];
                return string.IsNullOrWhiteSpace(name) ? null : name.Trim();
            }
            catch { return null; }
        }

        private static async Task<string> GetAsyncInternal(string arcUrl, string endpoint)
        {
            try
            {
                var client = new RestClient(arcUrl) { Timeout = _modelDiscoveryTimeoutMs };
                // No cancellation token is passed, so only the 5-second timeout bounds each probe.
                IRestResponse resp = await client.ExecuteAsync(new RestRequest(endpoint, Method.GET), default(CancellationToken));
                return resp.IsSuccessful && !string.IsNullOrWhiteSpace(resp.Content)
                    ? ParseModelName(resp.Content)
                    : null;
            }
            catch { return null; } // unreachable / error / timeout → silent null, never propagate
        }
    }

    public static class LlmClientFactory
    {
        public const string MissingArcUrlMessage =
            "The Slice Assistant could not start: no arc URL is configured. "
            + "Set the Slice Url to your arc server.";

        public static ILlmClient Create(string arcUrl)
        {
            // Throws InvalidOperationException for a missing URL before the constructor's own
            // ArgumentException can be reached.
            if (string.IsNullOrEmpty(arcUrl))
                throw new InvalidOperationException(MissingArcUrlMessage);
            return new ArcAiClient(arcUrl);
        }

        /// <summary>
        /// Falls back to generic wording when no URL is given, so the message never shows an empty
        /// server name.
        /// </summary>
        public static string AssistantUnavailableMessage(string arcUrl)
            => "The Slice Assistant is disabled in " + (string.IsNullOrEmpty(arcUrl) ? "the configured slice" : arcUrl)
               + ". Enable it in the arc slice or choose an enabled arc slice URL.";
    }
}
