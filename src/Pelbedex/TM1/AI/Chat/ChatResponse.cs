/*
 * Holds one chat turn's result as plain data: the reply text, the tool calls to run and the stop
 * reason. ToolCalls starts as an empty list, so a turn without calls can leave it unset and
 * readers need not check it for null.
 */
using Pelbedex.TM1.AI.Tools;
using System.Collections.Generic;

namespace Pelbedex.TM1.AI.Chat
{
	/// <summary>
	/// Vendor-neutral result of a chat turn: the model's text plus any tool calls it requested.
	///
	/// Every vendor's wire format is normalised into this shape by its client so the chat
	/// viewmodel never has to know about the transport.
	/// </summary>
	public class ChatResponse
	{
		public string Text { get; set; }

		/// <summary>Tool invocations the model asked for this turn.</summary>
		public List<ToolCall> ToolCalls { get; set; } = new List<ToolCall>();

		/// <summary>Why generation stopped, as the provider's own reason code, e.g. OpenAI's
		/// "stop", "tool_calls", "length"; Anthropic's "end_turn", "tool_use", "max_tokens".</summary>
		public string FinishReason { get; set; }
	}
}
