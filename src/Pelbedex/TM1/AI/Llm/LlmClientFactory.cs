/*
 * Builds the chat client from a configured arc URL and supplies the user-facing text shown when
 * that URL is missing or the assistant cannot be used.
 */
using Pelbedex.TM1.AI.Chat;

namespace Pelbedex.TM1.AI.Llm {
    /// <summary>Creates the chat client. The arc server is the only configured endpoint.</summary>
    public static class LlmClientFactory {
        public const string MissingArcUrlMessage =
            "The Slice Assistant could not start: no arc URL is configured. Set the Slice Url to your arc server.";

        public static ILlmClient Create(string arcUrl) {
            // A null or empty URL throws at once rather than creating a client.
            if (string.IsNullOrEmpty(arcUrl)) {
                throw new System.InvalidOperationException(MissingArcUrlMessage);
            }
            return new ArcAiClient(arcUrl);
        }

        /// <summary>
        /// Text for an unreachable server or a license problem.
        /// </summary>
        public static string AssistantUnavailableMessage(string arcUrl) {
            return "The Slice Assistant is unavailable — the arc server at " +
                   (string.IsNullOrEmpty(arcUrl) ? "(not configured)" : arcUrl) +
                   " could not be reached, or your Pelbedex license is invalid/expired. Check the server and try again.";
        }
    }
}
