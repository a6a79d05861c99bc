/*
 * Drives one user turn against a language model in a loop. Each pass sends a snapshot of the
 * history with the registry's tool schemas and records the assistant reply. It then runs any
 * requested tool calls and appends their results, so the next pass sees them. Tool calls written
 * as text tags inside a reply are parsed out and run as well, and their results are fed back as a
 * synthetic user message. Every tool run goes through ExecuteAsync, which asks the confirmation
 * callback before a mutating call unless the permission mode is always-allow. If the iteration
 * budget runs out, one last request with no tool schemas asks the model for a final answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Pelbedex.TM1.AI.Llm;
using Pelbedex.TM1.AI.Tools;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Chat
{
    /// <summary>
    /// Runs one chat turn: send the transcript to the model, execute any tool calls it
    /// asks for (with confirmation for mutations), feed results back, repeat until the
    /// model answers in plain text.
    /// </summary>
    public class ChatOrchestrator
    {
        private readonly ILlmClient client;
        private readonly ToolRegistry registry;
        private readonly IConfirmationCallback confirmation;
        /// <summary>
        /// Caps the request-and-tool passes per SendAsync call; with 0 the loop body never runs and
        /// the closing tool-free request is made at once.
        /// </summary>
        private readonly int maxIterations;

        private string model = AppConfig.DefaultModel;
        private bool stream = true;
        private string systemPrompt;
        /// <summary>
        /// Compared case-insensitively against ToolConfirmation.PermissionAlwaysAllow; any other
        /// value keeps confirmations on and makes batches that contain a mutating call run one call
        /// at a time.
        /// </summary>
        private string permissionMode = ToolConfirmation.PermissionConfirm;

        public string Model { get { return model; } set { model = value; } }
        public bool EnableStreaming { get { return stream; } set { stream = value; } }
        public string SystemPrompt { get { return systemPrompt; } set { systemPrompt = value; } }
        public string PermissionMode { get { return permissionMode; } set { permissionMode = value; } }

        public ChatOrchestrator(ILlmClient llm, ToolRegistry registry, IConfirmationCallback confirmation, int maxIterations = 16)
        {
            this.client = llm;
            this.registry = registry;
            this.confirmation = confirmation;
            this.maxIterations = maxIterations;
        }

        public async Task SendAsync(string userMessage, ChatHistory history, Action<string> onTextDelta, CancellationToken ct = default(CancellationToken))
        {
            if (!string.IsNullOrEmpty(systemPrompt))
            {
                // The prompt is inserted only when the history does not already start with a
                // system message, so repeated turns on the same history add it once; an existing
                // first system message is kept even if SystemPrompt has since changed.
                if (history.Messages.Count == 0 || history.Messages[0].Role != ChatRole.System)
                {
                    history.Messages.Insert(0, new ChatMessage { Role = ChatRole.System, Content = systemPrompt });
                }
            }
            history.Append(new ChatMessage { Role = ChatRole.User, Content = userMessage });

            for (int iteration = 0; iteration < maxIterations; iteration++)
            {
                // The message list is copied, so the request holds a snapshot that later appends
                // to history do not alter.
                ChatRequest request = new ChatRequest
                {
                    Model = Model,
                    Messages = new List<ChatMessage>(history.Messages),
                    Tools = registry.GetSchemas().ToList()
                };

                ChatResponse response;
                if (EnableStreaming)
                {
                    // Only the streaming path reports text through onTextDelta; the non-streaming
                    // path never invokes it.
                    response = await client.ChatStreamAsync(request, onTextDelta, ct);
                }
                else
                {
                    response = await client.ChatAsync(request, ct);
                }

                // The assistant message is appended before any tool result, so results follow the
                // message whose calls they answer; ToolCalls is stored as null rather than as an
                // empty list.
                history.Append(new ChatMessage
                {
                    Role = ChatRole.Assistant,
                    Content = response.Text,
                    ToolCalls = response.ToolCalls.Count > 0 ? response.ToolCalls : null
                });

                if (response.ToolCalls.Count == 0)
                {
                    // Text-embedded calls are looked for only when the structured array is empty.
                    // They have no real call ids, so their results go back as one user message
                    // flagged IsSynthetic, and the loop continues.
                    List<ToolCall> salvaged = SalvageXmlToolCalls(response.Text);
                    if (salvaged.Count > 0)
                    {
                        StringBuilder observation = new StringBuilder();
                        observation.Append("Tool results:\n");
                        foreach (ToolCall salv in salvaged)
                        {
                            string salvResult = await ExecuteAsync(salv);
                            // For example, a salvaged call named X returning "ok" adds "###
                            // X\nok\n" after the "Tool results:" header.
                            observation.Append("### ").Append(salv.Name).Append("\n").Append(salvResult).Append('\n');
                        }
                        history.Append(new ChatMessage
                        {
                            Role = ChatRole.User,
                            Content = observation.ToString(),
                            IsSynthetic = true
                        });
                        continue;
                    }

                    // A reply with no tool calls of either kind is the final answer and ends the
                    // turn.
                    return;
                }

                // Dedupe repeated calls within a single response (small models often
                // emit the same tool_call twice). Preserve order; keep the first
                // occurrence of each (name, args) pair.
                HashSet<string> seenSignatures = new HashSet<string>();
                List<ToolCall> uniqueCalls = new List<ToolCall>();
                List<ToolCall> dupCalls = new List<ToolCall>();
                foreach (ToolCall call in response.ToolCalls)
                {
                    // Ids are ignored, so two calls with the same name and argument text count as
                    // duplicates; key order matters because the compact JSON text is compared, so
                    // {"a":1,"b":2} and {"b":2,"a":1} are treated as different calls.
                    string sig = call.Name + "|" + (call.Arguments != null ? call.Arguments.ToString(Newtonsoft.Json.Formatting.None) : "");
                    if (seenSignatures.Add(sig))
                    {
                        uniqueCalls.Add(call);
                    }
                    else
                    {
                        dupCalls.Add(call);
                    }
                }

                foreach (ToolCall dup in dupCalls)
                {
                    // Each skipped duplicate still gets a tool message under its own id, so every
                    // id listed in the assistant message is answered.
                    history.Append(new ChatMessage
                    {
                        Role = ChatRole.Tool,
                        ToolCallId = dup.Id,
                        Content = "duplicate tool_call in same response — skipped; result above is current"
                    });
                }

                // One mutating call in the batch, outside always-allow mode, makes the whole batch
                // run in call order, so confirmations are requested one at a time.
                bool sequential = !string.Equals(PermissionMode, ToolConfirmation.PermissionAlwaysAllow, StringComparison.OrdinalIgnoreCase)
                    && uniqueCalls.Any(Mutates);

                if (sequential)
                {
                    foreach (ToolCall call in uniqueCalls)
                    {
                        await ExecuteToolCallAsync(call, history);
                    }
                }
                else
                {
                    // All calls start together here, and each appends its tool message when it
                    // finishes, so the order in history can differ from call order.
                    await Task.WhenAll(uniqueCalls.Select(call => ExecuteToolCallAsync(call, history)).ToList());
                }
            }

            // ReAct spiral safety: when the loop ran out of iterations without
            // the model emitting a final answer, do a last ask-free LLM call with
            // the full transcript (tool results included) so the user gets SOME
            // answer instead of silence. Without this the user sees the request
            // hang after maxIterations consecutive tool_calls.
            try
            {
                // The closing instruction is added only to this request's copy of the messages,
                // never to history; only the reply is kept.
                List<ChatMessage> finalMessages = new List<ChatMessage>(history.Messages)
                {
                    new ChatMessage
                    {
                        Role = ChatRole.User,
                        Content = "Stop calling tools. Provide a concise final answer to my original question above. If you cannot finish, briefly list what you tried and why it did not work.",
                        IsSynthetic = true
                    }
                };
                // Tools is null, so no tool schemas are offered on this last request.
                ChatRequest finalRequest = new ChatRequest { Model = Model, Messages = finalMessages, Tools = null };
                ChatResponse finalResponse = EnableStreaming
                    ? await client.ChatStreamAsync(finalRequest, onTextDelta, ct)
                    : await client.ChatAsync(finalRequest, ct);
                history.Append(new ChatMessage
                {
                    Role = ChatRole.Assistant,
                    Content = string.IsNullOrWhiteSpace(finalResponse.Text)
                        ? "I could not finish in the allowed number of tool-call loops. Please refine the question."
                        : finalResponse.Text
                });
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown rather than hidden behind the fallback reply below.
                throw;
            }
            catch
            {
                // Any other failure of the closing request still ends the turn with an assistant
                // message, so the caller always gets a reply in history.
                history.Append(new ChatMessage
                {
                    Role = ChatRole.Assistant,
                    Content = "I could not finish in the allowed number of tool-call loops. Please refine the question."
                });
            }
        }

        /// <summary>
        /// Pairs a result with its call id; both the sequential and the concurrent paths use it.
        /// </summary>
        private async Task ExecuteToolCallAsync(ToolCall call, ChatHistory history)
        {
            string result = await ExecuteAsync(call);
            history.Append(new ChatMessage { Role = ChatRole.Tool, ToolCallId = call.Id, Content = result });
        }

        // Matches models that emit tool calls as plain text inside the assistant
        // message instead of via the tool_calls array:
        //   <tool_call>{"name":"X","arguments":{...}}</tool_call>
        private static readonly Regex toolCallTagRegex = new Regex(
            @"<tool_call>\s*(?<json>\{.*?\})\s*</tool_call>",
            RegexOptions.Compiled | RegexOptions.Singleline);
        // Matches tool calls serialised as a function element with the tool
        // name and a JSON argument body:
        //   <function="TOOLNAME">{args JSON}</function>
        private static readonly Regex functionAttrRegex = new Regex(
            @"<function\s*=\s*""(?<name>[^""]+)""\s*>\s*(?<args>\{.*?)\s*</function>",
            RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Parse tool calls expressed as text inside an assistant message body
        /// (rather than via the structured tool_calls array). Returns an empty
        /// list if nothing matches. Side-effect free — does not execute tools.
        /// </summary>
        private static List<ToolCall> SalvageXmlToolCalls(string body)
        {
            var salvaged = new List<ToolCall>();
            if (string.IsNullOrEmpty(body))
            {
                // A null or empty body yields an empty list, which SendAsync treats as a final
                // plain answer.
                return salvaged;
            }

            // Format 1: <function="NAME">{json}</function>
            foreach (Match match in functionAttrRegex.Matches(body))
            {
                // Function-element matches are collected first, so in a body mixing both formats
                // they come before tag matches whatever their position in the text. Ids come from
                // the running count: saluage_0, saluage_1, and so on.
                salvaged.Add(new ToolCall
                {
                    Id = "saluage_" + salvaged.Count,
                    Name = match.Groups["name"].Value,
                    Arguments = ParseToolArgs(match.Groups["args"].Value)
                });
            }

            // Format 2: <tool_call>{"name":"X","arguments":{...}}</tool_call>
            foreach (Match match in toolCallTagRegex.Matches(body))
            {
                // The lazy match still extends to the last closing brace before </tool_call>,
                // because the closing tag must follow it, so nested argument objects are captured
                // whole.
                JObject payload = ParseToolArgs(match.Groups["json"].Value);
                if (payload == null) continue;
                // The name is read from name, then tool, then function. Arguments come from
                // arguments or args, and default to an empty object when neither is a JSON object,
                // for example when arguments is a string.
                string name = (string)payload["name"] ?? (string)payload["tool"] ?? (string)payload["function"];
                if (string.IsNullOrEmpty(name)) continue;
                JObject args = payload["arguments"] as JObject
                               ?? payload["args"] as JObject
                               ?? new JObject();
                salvaged.Add(new ToolCall
                {
                    Id = "saluage_" + salvaged.Count,
                    Name = name,
                    Arguments = args
                });
            }

            return salvaged;
        }

        private static JObject ParseToolArgs(string raw)
        {
            // Blank input gives an empty object rather than a parse failure.
            if (string.IsNullOrWhiteSpace(raw))
            {
                return new JObject();
            }
            try
            {
                return JObject.Parse(raw);
            }
            catch
            {
                try
                {
                    // The second attempt strips trailing commas before } or ], so {"a":1,} becomes
                    // {"a":1}. If that still fails, an empty object is returned: a
                    // function-element call then runs with no arguments, and a tool_call tag is
                    // skipped for lack of a name.
                    string sanitised = Regex.Replace(raw, @",\s*([}\]])", "$1");
                    return JObject.Parse(sanitised);
                }
                catch
                {
                    return new JObject();
                }
            }
        }

        private async Task<string> ExecuteAsync(ToolCall call)
        {
            ToolDefinition definition = registry.GetDefinition(call.Name);
            if (definition == null)
            {
                // Unknown names become an error string returned to the model as the tool result
                // instead of throwing.
                return "ERROR: unknown tool '" + call.Name;
            }

            // Evaluation short-circuits, so ConfirmAsync is awaited only for a mutating call
            // outside always-allow mode.
            bool allow = !ToolConfirmation.Mutates(call, definition)
                || string.Equals(PermissionMode, ToolConfirmation.PermissionAlwaysAllow, StringComparison.OrdinalIgnoreCase)
                || await confirmation.ConfirmAsync(call, definition);
            if (!allow)
            {
                return "User denied the action.";
            }

            try
            {
                ToolResult result = await registry.ExecuteAsync(call);
                // Tool failures and exceptions are returned as text prefixed with "ERROR: ", so
                // the model sees them as tool output and the loop keeps going.
                return result.Success ? result.Content : ("ERROR: " + result.Error);
            }
            catch (Exception ex)
            {
                return "ERROR: " + ex.Message;
            }
        }

        private bool Mutates(ToolCall call)
        {
            // The definition is looked up by name and may be null for an unknown tool; it is
            // passed to ToolConfirmation.Mutates unchanged.
            return ToolConfirmation.Mutates(call, registry.GetDefinition(call.Name));
        }
    }
}
