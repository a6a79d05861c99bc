/*
 * Runs one user turn against a language model, appending the system prompt, the user message,
 * every model reply and every tool result to the caller's shared ChatHistory. Each round sends a
 * snapshot of that history and runs the tool calls the reply asks for, until a reply has none or
 * the round limit is hit. Tool calls written as text are pulled out by two regexes, run, and
 * reported back as a synthetic user message. Changing calls go through the confirmation callback
 * unless the permission mode accepts edits. After the limit, one tool-free request asks for a
 * summary.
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
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Chat
{
    public class ChatOrchestrator
    {
        private readonly ILlmClient llm;
        private readonly ToolRegistry registry;
        private readonly IConfirmationCallback confirmation;
        /// <summary>
        /// Number of model rounds per SendAsync, 16 by default; with zero the loop is skipped and
        /// only the summary request is made.
        /// </summary>
        private readonly int maxIterations;
        private string systemPrompt;

        public const string ThinkingStatus = "Thinking...";

        private System.Action<string> onStatus;

        public string Model { get; set; } = Prefs.DefaultModel;
        public bool EnableStreaming { get; set; } = true;
        public string SystemPrompt { get => systemPrompt; set => systemPrompt = value; }
        public string PermissionMode { get; set; } = Prefs.GetPermissionMode();

        // Progress status channel: the orchestrator reports short phase labels ("Thinking...",
        // "Using <tool>...") on a separate channel from streamed response text.
        public Action<string> OnStatus
        {
            get => onStatus;
            set => onStatus = value;
        }

        private void Status(string phase)
        {
            // Read once into a local so the check and the call see the same delegate; exceptions
            // from the listener are swallowed so they can't end the turn.
            Action<string> s = OnStatus;
            if (s == null) return;
            try { s(phase); } catch { }
        }

        public ChatOrchestrator(ILlmClient llm, ToolRegistry registry, IConfirmationCallback confirmation, int maxIterations = 16)
        {
            this.llm = llm;
            this.registry = registry;
            this.confirmation = confirmation;
            this.maxIterations = maxIterations;
        }

        public async Task SendAsync(string userMessage, ChatHistory history, Action<string> onTextDelta, CancellationToken ct = default(CancellationToken), IList<ChatAttachment> attachments = null)
        {
            // Copied, so later changes to the caller's list don't reach the requests; an empty
            // list becomes null, and the same list goes with every round and the summary.
            List<ChatAttachment> roundAttachments =
                attachments == null || attachments.Count == 0 ? null : new List<ChatAttachment>(attachments);
            // Inserted only when history doesn't already start with a system message, so repeated
            // turns on one history add it once; a changed SystemPrompt isn't applied to a history
            // that already has one.
            if (!string.IsNullOrEmpty(systemPrompt) && (history.Messages.Count == 0 || history.Messages[0].Role != ChatRole.System))
            {
                history.Messages.Insert(0, new ChatMessage { Role = ChatRole.System, Content = systemPrompt });
            }

            history.Append(new ChatMessage { Role = ChatRole.User, Content = userMessage });
            // The registry is refreshed once per turn, not per round.
            await registry.RefreshAsync();

            for (int iteration = 0; iteration < maxIterations; iteration++)
            {
                var request = new ChatRequest
                {
                    Model = Model,
                    Messages = new List<ChatMessage>(history.Messages),
                    Tools = ToolSummaries.Advertise(registry.GetSchemas()),
                    Attachments = roundAttachments,
                };

                Status(ThinkingStatus);

                // Only the streaming call gets onTextDelta; without streaming the loop never calls
                // it.
                ChatResponse response = EnableStreaming
                    ? await llm.ChatStreamAsync(request, onTextDelta, ct)
                    : await llm.ChatAsync(request, ct);

                ToolSummaries.Attach(response.ToolCalls);

                history.Append(new ChatMessage
                {
                    Role = ChatRole.Assistant,
                    Content = response.Text,
                    ToolCalls = response.ToolCalls.Count > 0 ? response.ToolCalls : null,
                });

                if (response.ToolCalls.Count == 0)
                {
                    // No tool calls: if the model narrated tool calls as text, run them and report
                    // their results back; otherwise this is the final answer.
                    List<ToolCall> narrated = ExtractNarratedToolCalls(response.Text);
                    // Besides the round limit, this is the only way out of the loop.
                    if (narrated.Count == 0)
                    {
                        return;
                    }

                    var nudge = new StringBuilder();
                    nudge.Append("[Your previous response narrated tool calls as prose instead of invoking them.\n")
                        .Append("They were executed on your behalf. Results:\n")
                        .Append("In future, invoke tools through the tool-calling interface.]\n");
                    foreach (ToolCall nc in narrated)
                    {
                        string result = await RunToolCallAsync(nc);
                        nudge.Append(" - ").Append(nc.Name).Append(" returned: ").Append(result).Append('\n');
                    }
                    // Sent as a user message because the stored assistant message has no tool
                    // calls these results could answer; this still uses up one round.
                    history.Append(new ChatMessage { Role = ChatRole.User, Content = nudge.ToString(), IsSynthetic = true });
                    continue;
                }

                // Dedup identical (name + args) within this response: execute the first,
                // short-circuit duplicates.
                var seen = new HashSet<string>();
                var toExecute = new List<ToolCall>();
                var dupes = new List<ToolCall>();
                foreach (ToolCall tc in response.ToolCalls)
                {
                    // The key joins the name with the compact JSON arguments, e.g. name get with
                    // {"a":1} gives get|{"a":1}, and null arguments give get|. Key order counts:
                    // {"a":1,"b":2} and {"b":2,"a":1} are different keys.
                    string key = tc.Name + "|" + (tc.Arguments != null ? tc.Arguments.ToString(Newtonsoft.Json.Formatting.None) : "");
                    if (seen.Add(key)) toExecute.Add(tc); else dupes.Add(tc);
                }
                foreach (ToolCall tc in dupes)
                {
                    // Each duplicate still gets a tool message under its own id, so every call id
                    // in the assistant message has a reply.
                    history.Append(new ChatMessage { Role = ChatRole.Tool, ToolCallId = tc.Id, Content = "Already executed; reuse the earlier result." });
                }

                // When a prompt may be needed, every call in the round runs one after another, so
                // confirmations come singly and results are appended in call order.
                if (!string.Equals(PermissionMode, Prefs.ModeAcceptEdits, StringComparison.OrdinalIgnoreCase)
                    && toExecute.Any(IsMutating))
                {
                    foreach (ToolCall toolCall in toExecute)
                    {
                        await ExecuteToolCallAsync(toolCall, history);
                    }
                    continue;
                }

                // Task.WhenAll keeps input order, so readOnlyResults[k] belongs to toExecute[k]
                // even though the calls run at once. No confirmation can arise here, because no
                // call mutates unless the mode accepts edits.
                string[] readOnlyResults = await Task.WhenAll(toExecute.Select(ExecuteToolAsync));
                for (int k = 0; k < toExecute.Count; k++)
                {
                    history.Append(new ChatMessage { Role = ChatRole.Tool, ToolCallId = toExecute[k].Id, Content = readOnlyResults[k] });
                }
            }

            // Iteration limit reached: one final summary round without tools, so it can't loop.
            try
            {
                // The summary prompt goes only into this copy; history gets just the reply.
                var sr = new List<ChatMessage>(history.Messages)
                {
                    new ChatMessage { Role = ChatRole.User, Content = "You've reached the iteration limit. Provide a concise summary of what you accomplished and what remains to be done. Do not call tools.", IsSynthetic = true },
                };
                // With no tools offered, the model can't ask for another round.
                var summaryRequest = new ChatRequest { Model = Model, Messages = sr, Tools = null, Attachments = roundAttachments };
                ChatResponse summary = EnableStreaming
                    ? await llm.ChatStreamAsync(summaryRequest, onTextDelta, ct)
                    : await llm.ChatAsync(summaryRequest, ct);
                history.Append(new ChatMessage { Role = ChatRole.Assistant, Content = string.IsNullOrWhiteSpace(summary.Text) ? "You've hit your limit · resets soon." : summary.Text });
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                history.Append(new ChatMessage { Role = ChatRole.Assistant, Content = "You've hit your limit · resets soon." });
            }
        }

        // --- Recover tool calls the model narrated in prose instead of using the tool-call protocol ---

        private static readonly Regex InvokeCallRegex = new Regex("<invoke\\s+name=\"(?<tool>[^\"]+)\"\\s*>(?<arguments>[\\s\\S]*?)</invoke>", RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Matches a brace-free object holding a "tool" key, allowing one level of nested objects,
        /// so {"tool":"get","args":{"a":1}} matches whole; deeper nesting isn't matched as one
        /// object.
        /// </summary>
        private static readonly Regex InlineCallRegex = new Regex("(?<json>\\{[^{}]*\"tool\"\\s*:[^{}]*(?:\\{[^{}]*\\}[^{}]*)*\\})", RegexOptions.Compiled | RegexOptions.Singleline);

        private static List<ToolCall> ExtractNarratedToolCalls(string text)
        {
            var calls = new List<ToolCall>();
            if (string.IsNullOrEmpty(text)) return calls;

            // tagged calls: tool name plus JSON arguments
            foreach (Match m in InvokeCallRegex.Matches(text))
            {
                // Ids count across both passes, giving narrated_0, narrated_1 and so on within one
                // reply.
                calls.Add(new ToolCall { Id = "narrated_" + calls.Count, Name = m.Groups["tool"].Value, Arguments = ParseLooseJson(m.Groups["arguments"].Value) });
            }

            // inline raw JSON with "tool"
            foreach (Match m in InlineCallRegex.Matches(text))
            {
                JObject obj = ParseLooseJson(m.Groups["json"].Value);
                if (obj == null)
                    continue;
                // The name is taken from "tool", then "name", then "function", and a blank name
                // drops the match.
                string name = (string)obj["tool"] ?? (string)obj["name"] ?? (string)obj["function"];
                if (string.IsNullOrEmpty(name))
                    continue;
                // Arguments must be a JSON object; any other value gives empty arguments.
                JObject args = (obj["args"] as JObject) ?? (obj["arguments"] as JObject) ?? new JObject();
                calls.Add(new ToolCall { Id = "narrated_" + calls.Count, Name = name, Arguments = args });
            }

            return calls;
        }

        // Parses JSON, retrying with single quotes turned into double quotes; an empty object
        // when both attempts fail.
        private static JObject ParseLooseJson(string text)
        {
            // A blank body gives an empty object, so a tag with nothing inside still yields a call
            // with no arguments.
            if (string.IsNullOrWhiteSpace(text)) return new JObject();
            try { return JObject.Parse(text); }
            catch
            {
                // Every single quote not preceded by a backslash becomes a double quote, e.g.
                // {'a':'b'} becomes {"a":"b"}.
                try { return JObject.Parse(Regex.Replace(text, "(?<!\\\\)'", "\"")); }
                catch { return new JObject(); }
            }
        }

        private bool IsMutating(ToolCall toolCall)
        {
            // This is the same mutation test RunToolCallAsync uses to decide whether to ask for
            // confirmation.
            return ToolConfirmation.Mutates(toolCall, registry.GetDefinition(toolCall.Name));
        }

        private async Task ExecuteToolCallAsync(ToolCall toolCall, ChatHistory history)
        {
            string result = await RunToolCallAsync(toolCall);
            history.Append(new ChatMessage { Role = ChatRole.Tool, ToolCallId = toolCall.Id, Content = result });
        }

        private Task<string> ExecuteToolAsync(ToolCall toolCall)
        {
            // A plain pass-through, used as a method group in the parallel Select.
            return RunToolCallAsync(toolCall);
        }

        /// <summary>
        /// Unknown tools, denials and tool failures come back as text for the model rather than
        /// exceptions, so they don't end the turn.
        /// </summary>
        private async Task<string> RunToolCallAsync(ToolCall toolCall)
        {
            ToolDefinition tool = registry.GetDefinition(toolCall.Name);
            if (tool == null)
                return "Tool not found: " + toolCall.Name;

            // One-line display label, stored on the call.
            string summary = ToolSummaries.Take(toolCall);
            if (!string.IsNullOrEmpty(summary))
            {
                toolCall.Summary = summary;
            }

            // Confirmation is needed only for a mutating call outside accept-edits mode, with the
            // mode compared case-insensitively.
            bool needConfirm = ToolConfirmation.Mutates(toolCall, tool)
                && !string.Equals(PermissionMode, Prefs.ModeAcceptEdits, StringComparison.OrdinalIgnoreCase);
            if (needConfirm)
            {
                Status("Awaiting confirmation...");
            }
            // Short-circuits, so ConfirmAsync is called only when a prompt is needed.
            bool confirmed = !needConfirm || await confirmation.ConfirmAsync(toolCall, tool);

            if (!confirmed)
                return "User denied the tool call. The tool was not executed.";

            Status("Using " + (string.IsNullOrEmpty(tool.HumanLabel) ? toolCall.Name : tool.HumanLabel) + "...");

            try
            {
                ToolResult result = await registry.ExecuteAsync(toolCall);
                // An unsuccessful result and a thrown exception both come back with the prefix
                // "Tool error: ", so the model sees one format.
                return result.Success ? result.Content : "Tool error: " + result.Error;
            }
            catch (Exception ex)
            {
                return "Tool error: " + ex.Message;
            }
        }
    }
}
