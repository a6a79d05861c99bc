/*
 * Exposes the tools listed by a remote catalog as framework tool definitions and runs calls to
 * them through a client. RefreshAsync reads the session off the caller's thread into the shared
 * published field. It then fetches the catalog, connects keyed servers that are not yet connected
 * and fetches again, and hands the result to Publish, which swaps the tool list and the
 * tool-to-server map under gate. ExecuteAsync builds a fresh client from the URL and the published
 * token and converts the raw reply with ToToolResult. On a refusal it finds the owning server in
 * that map and hands the call to Reconnect, which serializes retries through a semaphore. A retry
 * therefore depends on the session and map that the last refresh published.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Pelbedex.TM1.API;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Tools.Mcp
{
    /// <summary>
    /// Exposes the tools of the ARC session's connected MCP servers through the add-in's tool-calling framework, and
    /// executes them back against the ARC session.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The exposed catalog is rebuilt in <see cref="RefreshAsync"/> and published as a snapshot under a lock.
    /// A client is created fresh on every use against the connected session's URL.
    /// </para>
    /// <para>
    /// Only tool names of the recognised <c>mcp_&lt;prefix&gt;__&lt;tool&gt;</c> shape are registered. Read-only
    /// tools (per the annotation) run immediately, the rest require confirmation. A call the server refuses as
    /// unavailable is retried once after reconnecting the server with its API key.
    /// </para>
    /// </remarks>
    public class McpToolExecutor : IRefreshableToolExecutor
    {
        /// <summary>The category given to ARC MCP tools.</summary>
        public const string CategoryName = "mcp";

        /// <summary>
        /// The names the framework accepts: the <c>mcp_</c> prefix, a server prefix, and the <c>__</c> separator
        /// before the tool's own name.
        /// </summary>
        private static readonly Regex ToolNameSafe = new Regex(@"^mcp_[A-Za-z0-9-]+__[A-Za-z0-9_-]+$");

        /// <summary>
        /// These are invoked on each use rather than read once, so a changed connection is seen by
        /// the next client built or the next refresh.
        /// </summary>
        private readonly Func<string> arcUrl;
        private readonly Func<ArcMcpSession> arcSession;
        private readonly Func<string, string, IArcMcpClient> clientFactory;

        /// <summary>
        /// One lock for the tool snapshot, the tool-to-server map and the failed-key record; the
        /// snapshot and map are replaced whole and never changed in place, so readers always see a
        /// matching pair.
        /// </summary>
        private readonly object gate = new object();
        private List<ToolDefinition> tools = new List<ToolDefinition>();
        /// <summary>
        /// Maps a full tool name to its owning server's name; tools whose owner was not found are
        /// absent, so ServerOf gives null for them.
        /// </summary>
        private Dictionary<string, string> serverByTool = new Dictionary<string, string>();

        /// <summary>Keys that failed to connect, by server name, so the same key is not retried on every refresh.</summary>
        private readonly Dictionary<string, string> failedKeyByServer = new Dictionary<string, string>();

        /// <summary>Keeps one reconnect in flight at a time.</summary>
        private readonly System.Threading.SemaphoreSlim reconnectInUse = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>The session read at the last refresh; supplies the client token and the servers' API keys.</summary>
        private volatile ArcMcpSession published;

        /// <param name="arcUrl">The connected session's ARC URL, or <c>null</c> / empty when not connected.</param>
        /// <param name="arcSession">The connected session; may have no MCP token.</param>
        public McpToolExecutor(Func<string> arcUrl, Func<ArcMcpSession> arcSession)
            : this(arcUrl, arcSession, (url, token) => new ArcMcpClient(url, token))
        { }

        /// <summary>
        /// The factory receives the URL and the token chosen in CreateClient, and it is invoked on
        /// every refresh and every call.
        /// </summary>
        public McpToolExecutor(Func<string> arcUrl, Func<ArcMcpSession> arcSession, Func<string, string, IArcMcpClient> clientFactory)
        {
            this.arcUrl = arcUrl;
            this.arcSession = arcSession;
            this.clientFactory = clientFactory;
        }

        // Used as the client token when there is no session.
        private readonly string clientToken = ArcMcpClient.NewSessionToken();

        /// <summary>
        /// Returns a copy, so callers can enumerate it without holding the lock while a refresh
        /// swaps the list.
        /// </summary>
        public IEnumerable<ToolDefinition> GetTools()
        {
            lock (gate)
            {
                return tools.ToList();
            }
        }

        public async Task RefreshAsync()
        {
            // The session is published before the client is built, because CreateClient takes its
            // token, and KeyFor its keys, from that field.
            published = await CurrentSession();
            IArcMcpClient client = CreateClient();
            // No URL means no connection: publishing an empty catalog clears any tools left from
            // an earlier session.
            if (client == null)
            {
                Publish(new ArcMcpCatalog());
                return;
            }

            ArcMcpCatalog catalog;
            try
            {
                catalog = await client.GetCatalogAsync();
                // The catalog is fetched a second time only when a new server connected, so its
                // tools appear in this same refresh.
                if (!catalog.Disabled && await ConnectNewServers(client, catalog))
                {
                    catalog = await client.GetCatalogAsync();
                }
            }
            catch (Exception ex)
            {
                Warn(ex, "Could not load the ARC tool catalog; MCP tools are unavailable this turn.");
                catalog = new ArcMcpCatalog();
            }

            // A disabled catalog publishes no tools, even if it lists some.
            Publish(catalog.Disabled ? new ArcMcpCatalog() : catalog);
        }

        public async Task<ToolResult> ExecuteAsync(ToolCall call)
        {
            IArcMcpClient client = CreateClient();
            if (client == null)
                return ToolResult.Fail("No ARC session is connected.");

            try
            {
                return ToToolResult(await client.CallToolAsync(call.Name, call.Arguments));
            }
            catch (ArcMcpException ex)
            {
                // The owner comes from the map the last Publish stored; a tool it did not record
                // gives null.
                string connected = ServerOf(call.Name);
                string key = KeyFor(connected);
                // Only a refusal that reads as unavailable or needing a connection, for a server
                // that has a key, is retried; any other failure returns its message.
                if (!IsAuthRejection(ex) || string.IsNullOrEmpty(key))
                    return ToolResult.Fail(ex.Message);

                return await Reconnect(client, call, connected, key);
            }
            catch (Exception ex)
            {
                return ToolResult.Fail(ex.Message);
            }
        }

        /// <summary>
        /// A tool's text in the framework's shape, or a failure where the tool reported an error.
        /// </summary>
        public static ToolResult ToToolResult(string raw)
        {
            JObject result = null;
            try
            {
                // A null reply is parsed as empty text, which throws a JsonException and so falls
                // through to the plain-text path.
                result = JObject.Parse(raw ?? string.Empty);
            }
            catch (JsonException)
            {
                // Not MCP JSON; returned as plain text below.
            }

            // Valid JSON without a content array is also returned verbatim; for example, {"a":1}
            // comes back as that exact text.
            JArray blocks = result?["content"] as JArray;
            if (blocks == null)
            {
                return ToolResult.Ok(raw ?? string.Empty);
            }

            List<string> text = new List<string>();
            foreach (JToken block in blocks)
            {
                JObject o = block as JObject;
                // For a block that is not an object, o is null and so is type, and the block falls
                // to the JSON branch.
                string type = o?.Value<string>("type");
                if (type == "text")
                {
                    text.Add(o.Value<string>("text") ?? string.Empty);
                }
                else if (type == "resource" && o["resource"] is JObject nested)
                {
                    // An embedded resource gives its text, or else its address.
                    text.Add(nested.Value<string>("text") ?? nested.Value<string>("uri") ?? string.Empty);
                }
                else if (type == "image" || type == "audio")
                {
                    // A real block with no text to give.
                    text.Add("[" + type + " content]");
                }
                else
                {
                    // Any other block, kept as its JSON.
                    text.Add(block.ToString(Formatting.None));
                }
            }

            // Two text blocks "a" and "b" give "a\nb".
            string joined = string.Join("\n", text);
            // structuredContent is used only when the blocks produced no text at all, such as an
            // empty content array; an image block already yields a placeholder.
            if (joined.Length == 0 && result["structuredContent"] != null)
            {
                joined = result["structuredContent"].ToString(Formatting.None);
            }

            // isError must be exactly true, and a missing or false value gives success; an error
            // with no text gets a generic message, so a failure is never blank.
            return result.Value<bool?>("isError") == true
                ? ToolResult.Fail(joined.Length > 0 ? joined : "The ARC MCP server reported an error.")
                : ToolResult.Ok(joined);
        }

        /// <summary>False unless a server declares the tool read-only.</summary>
        public static bool IsReadOnly(JObject annotations)
        {
            // A null annotations object, a missing hint and false all count as not read-only, so
            // Publish marks those tools as needing confirmation.
            return annotations?.Value<bool?>("readOnlyHint") == true;
        }

        /// <summary>
        /// One at a time, runs a refused call again, since another caller may already have reconnected the server;
        /// if it is still refused as unavailable, connects the server with <paramref name="key"/> and runs it once more.
        /// </summary>
        private async Task<ToolResult> Reconnect(IArcMcpClient client, ToolCall call, string serverName, string key)
        {
            // Concurrent refused calls queue here one at a time; the finally block releases the
            // semaphore on every path.
            await reconnectInUse.WaitAsync();
            try
            {
                try
                {
                    // A success here skips connecting entirely, and a refusal of any other kind
                    // fails without connecting.
                    return ToToolResult(await client.CallToolAsync(call.Name, call.Arguments));
                }
                catch (ArcMcpException ex)
                {
                    if (!IsAuthRejection(ex))
                        return ToolResult.Fail(ex.Message);
                }

                try
                {
                    await client.ConnectAsync(serverName, key);
                    // Clearing the record lets later refreshes treat this server normally again.
                    ClearFailure(serverName);
                }
                catch (Exception ex)
                {
                    // Recording the key makes ConnectNewServers skip this server until its key
                    // changes.
                    RecordFailure(serverName, key);
                    return ToolResult.Fail(serverName + " is not connected: " + ex.Message);
                }

                // This last attempt is not retried; a failure here reaches the outer catch and
                // becomes a failed result.
                return ToToolResult(await client.CallToolAsync(call.Name, call.Arguments));
            }
            catch (Exception ex)
            {
                return ToolResult.Fail(ex.Message);
            }
            finally
            {
                reconnectInUse.Release();
            }
        }

        /// <summary>Connects every configurable, enabled server that has a key and is not known to fail with it; true if any connected.</summary>
        private async Task<bool> ConnectNewServers(IArcMcpClient client, ArcMcpCatalog catalog)
        {
            bool connected = false;
            // Servers with no name are skipped, since their name is the key for both the API key
            // and the failure record.
            foreach (ArcMcpServerStatus server in catalog.Servers
                .Where(s => s.UserConfigurable && s.Enabled && !string.IsNullOrEmpty(s.Name)))
            {
                string key = KeyFor(server.Name);
                if (string.IsNullOrEmpty(key))
                    continue;

                // Already connected server-wide: nothing to do.
                if (server.Scope == "server" && server.Healthy)
                {
                    // A healthy server-wide connection counts as working, so any earlier failure
                    // recorded for it is forgotten.
                    ClearFailure(server.Name);
                    continue;
                }

                // The server is skipped only when the recorded key equals the current one; a
                // changed key is tried again.
                if (HasFailed(server.Name, key))
                    continue;

                try
                {
                    await client.ConnectAsync(server.Name, key);
                    ClearFailure(server.Name);
                    connected = true;
                }
                catch (Exception ex)
                {
                    // A failure is logged and recorded without stopping the loop, so one bad key
                    // does not block the other servers.
                    RecordFailure(server.Name, key);
                    Warn(ex, "Could not connect {0} for MCP tools.", server.Name);
                }
            }

            return connected;
        }

        /// <summary>
        /// Rebuilds the tool snapshot from <paramref name="catalog"/>, capturing the server behind each tool so a
        /// call is routed to the server that owns it.
        /// </summary>
        private void Publish(ArcMcpCatalog catalog)
        {
            List<ToolDefinition> defs = new List<ToolDefinition>();
            Dictionary<string, string> owners = new Dictionary<string, string>();

            foreach (ArcMcpTool tool in catalog.Tools)
            {
                // A name such as one with a dot in the server part fails the pattern and never
                // reaches the framework.
                if (!ToolNameSafe.IsMatch(tool.Name))
                {
                    Warn(null, "Skipping ARC tool with an unsupported name '{0}'.", tool.Name);
                    continue;
                }

                ArcMcpServerStatus owner = catalog.FindServerForTool(tool.Name);
                // With an owner, the label drops the server's tool prefix from the full name;
                // without one, it shows the full name under ARC.
                string bare = owner == null ? tool.Name : tool.Name.Substring(ArcMcpClient.ToolPrefix(owner.Name).Length);

                defs.Add(new ToolDefinition
                {
                    Name = tool.Name,
                    Description = tool.Description ?? string.Empty,
                    Parameters = tool.InputSchema,
                    RequiresConfirmation = !IsReadOnly(tool.Annotations),
                    Category = CategoryName,
                    HumanLabel = (owner != null ? owner.Label : "ARC") + " · " + bare
                });

                // Only tools with a known owner enter the map, which is what ServerOf later
                // consults.
                if (owner != null)
                    owners[tool.Name] = owner.Name;
            }

            // Both collections are built without the lock and then swapped together inside it.
            lock (gate)
            {
                tools = defs;
                serverByTool = owners;
            }
        }

        /// <summary>
        /// A client for the connected session, or null when there is none. Built fresh on every use.
        /// </summary>
        private IArcMcpClient CreateClient()
        {
            string url = arcUrl();
            if (string.IsNullOrEmpty(url))
                return null;

            // Falls back to this instance's own token when no session was read, so a client can
            // still be built.
            ArcMcpSession session = published;
            return clientFactory(url, session == null ? clientToken : session.Token);
        }

        /// <summary>Reads the connected session off the caller's thread, or null when it cannot be read.</summary>
        private async Task<ArcMcpSession> CurrentSession()
        {
            try
            {
                // The getter runs on the thread pool; any exception it throws is logged and gives
                // null, which leaves KeyFor empty and makes CreateClient use the fallback token.
                return await Task.Run(new Func<ArcMcpSession>(ReadSession));
            }
            catch (Exception ex)
            {
                Warn(ex, "Could not read the connected ARC session; MCP tools are unavailable this turn.");
                return null;
            }
        }

        private ArcMcpSession ReadSession()
        {
            return arcSession();
        }

        /// <summary>The API key for a server, or an empty string when there is no session.</summary>
        private string KeyFor(string server)
        {
            ArcMcpSession session = published;
            // Reads the session published at the last refresh, not a fresh one.
            return session == null ? string.Empty : session.GetApiKey(server);
        }

        private string ServerOf(string tool)
        {
            lock (gate)
            {
                // A null tool name gives null without touching the dictionary, which would throw
                // on a null key.
                return tool != null && serverByTool.TryGetValue(tool, out string name) ? name : null;
            }
        }

        /// <summary>
        /// Whether a failure reports the server as unavailable or needing a connection, matched case-insensitively.
        /// </summary>
        private static bool IsAuthRejection(ArcMcpException ex)
        {
            string message = ex.Message ?? string.Empty;
            // This is a plain substring match: "Service unavailable" matches, and so does "Not
            // connected", because "Connect" is found inside "connected" when case is ignored.
            return message.IndexOf("unavailable", System.StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("Connect", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private bool HasFailed(string server, string key)
        {
            lock (gate)
            {
                // The check is true only for the same server and the same key that failed.
                return failedKeyByServer.TryGetValue(server, out string failed) && failed == key;
            }
        }

        private void RecordFailure(string server, string key)
        {
            lock (gate)
            {
                // Overwrites any earlier entry, so only the latest failed key for a server is
                // remembered.
                failedKeyByServer[server] = key;
            }
        }

        private void ClearFailure(string server)
        {
            lock (gate)
            {
                failedKeyByServer.Remove(server);
            }
        }

        private static void Warn(Exception exception, string message, params object[] args)
        {
            try
            {
                // A null exception selects the overload that logs the message alone.
                if (exception != null)
                    AddIn.Warn(exception, message, args);
                else
                    AddIn.Warn(message, args);
            }
            // Logging must never be what a tool call reports.
            catch
            { }
        }
    }
}
