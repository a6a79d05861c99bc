/*
 * Carries everything one chat turn sends: the conversation, the tools offered, the model name, the
 * sampling settings and the attached files. Temperature starts at 1.0 and MaxTokens at 2048 unless
 * the caller sets them, so a caller that leaves them alone gets those values for every vendor.
 */
using Pelbedex.TM1.AI.Tools;
using System.Collections.Generic;

namespace Pelbedex.TM1.AI.Chat
{
	/// <summary>
	/// A fully-specified request to a chat vendor: the conversation, the tools the model may
	/// call, and the per-conversation sampling settings. Built by the caller rather than
	/// defaulted inside each client, so all vendors are driven from one seam.
	/// </summary>
	public class ChatRequest
	{
		/// <summary>The ordered conversation, oldest first, ending with the new user message.</summary>
		public List<ChatMessage> Messages { get; set; }

		/// <summary>Tools the model may call this turn; null or empty offers none.</summary>
		public List<ToolDefinition> Tools { get; set; }

		public string Model { get; set; }

		/// <summary>0.0-2.0; 1.0 is our default.</summary>
		public float Temperature { get; set; } = 1.0f;

		public int MaxTokens { get; set; } = 2048;

		/// <summary>Files the user attached to this message.</summary>
		public List<ChatAttachment> Attachments { get; set; }
	}
}
