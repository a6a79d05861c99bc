/*
 * Turns a call into the application's server explorer into either a JSON token or a
 * ServerExplorerException. RunAsync gets the application from the supplied factory on each call
 * and awaits the raw reply string. It wraps timeout and invalid-operation failures in the
 * dedicated exception, then hands the string to ParseEnvelope. ParseEnvelope reads the success,
 * data and error fields of that reply.
 */
using System;
using System.Threading.Tasks;
using Pelbedex.TM1.UI;
using Pelbedex.TM1.AI.Agent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Tools.Explorer
{
    /// <summary>
    /// Thin runner on top of <see cref="IApp.RunInServerExplorerAsync"/>.
    ///
    /// Responsibilities are intentionally limited:
    /// <list type="bullet">
    ///   <item>Resolve the active <see cref="IApp"/>.</item>
    ///   <item>Call <see cref="IApp.RunInServerExplorerAsync"/> and wait for
    ///         the returned JSON envelope.</item>
    ///   <item>Translate the raw JSON envelope into a JToken or a structured
    ///         <see cref="ServerExplorerException"/>.</item>
    /// </list>
    /// </summary>
    public class ServerExplorerPage : IServerExplorerPage
    {
        /// <summary>
        /// Held as a factory rather than an instance, so each call asks for the current
        /// application; the factory may return null, which RunAsync checks for.
        /// </summary>
        private readonly Func<IApp> _app;

        public ServerExplorerPage(Func<IApp> app)
        {
            _app = app;
        }

        /// <summary>
        /// Runs the supplied function through the Server Explorer and
        /// returns the parsed <c>data</c> payload (or an empty
        /// <see cref="JValue"/> null).
        /// </summary>
        /// <param name="function">Function text to run.</param>
        /// <param name="bringToFront">Whether to bring the application window to the front.</param>
        /// <param name="timeout">How long to wait for a response.</param>
        /// <exception cref="ServerExplorerException">
        /// Thrown when the application is not initialised, the call times out
        /// or fails, or the script reports an error.
        /// </exception>
        public async Task<JToken> RunAsync(string function, bool bringToFront, TimeSpan timeout)
        {
            var app = _app();

            if (app == null)
            {
                throw new ServerExplorerException("Server Explorer could not be opened because the TM1 application is not initialised.");
            }

            string envelope;
            try
            {
                // ConfigureAwait(false) lets the rest resume without the captured context; the
                // caught exception is kept as the inner exception of the wrapper.
                envelope = await app.RunInServerExplorerAsync(function, bringToFront, timeout).ConfigureAwait(false);
            }
            catch (TimeoutException ex)
            {
                throw new ServerExplorerException(ex.Message, ex);
            }
            catch (InvalidOperationException ex)
            {
                throw new ServerExplorerException(ex.Message, ex);
            }

            return ParseEnvelope(envelope);
        }

        /// <summary>
        /// Translate the JSON envelope into a JToken (on success) or a
        /// <see cref="ServerExplorerException"/> (on failure).
        /// </summary>
        public static JToken ParseEnvelope(string envelope)
        {
            JObject root;
            try
            {
                // A null reply is parsed as empty text, which fails and so reports malformed JSON
                // rather than a null-reference error; text that is not a JSON object fails the
                // same way.
                root = JObject.Parse(envelope ?? string.Empty);
            }
            catch (JsonException)
            {
                throw new ServerExplorerException("Server Explorer script returned malformed JSON.");
            }

            // A missing or null success field counts as failure, so a reply holding only data,
            // such as {"data":1}, throws instead of returning 1.
            bool success = (bool?)root["success"] ?? false;
            if (success)
            {
                // Success without a data field yields a JSON null token rather than a C# null, so
                // callers always receive a token.
                return root["data"] ?? JValue.CreateNull();
            }

            string error = (string)root["error"];
            // An error field that is missing, empty or only whitespace falls back to the default
            // message.
            throw new ServerExplorerException(string.IsNullOrWhiteSpace(error) ? "Server Explorer script reported an unspecified failure." : error);
        }
    }
}
