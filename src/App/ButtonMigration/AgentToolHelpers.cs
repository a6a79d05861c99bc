/*
 * Sends REST requests to the server and turns name lookups into forgiving matches.
 * SendRequestAsync is the single request path: GetJsonAsync and GetElementNamesAsync both go
 * through it, and any transport failure or non-success response leaves it as a Tm1RequestException
 * whose message comes from BuildHttpErrorMessage. FindBestMatch, FindSimilarNames and
 * BuildResultMessage share Normalize, which drops all whitespace and lower-cases, so "Net Sales"
 * and "netsales" compare equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Pelbedex.TM1;
using Pelbedex.TM1.API;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace App.ButtonMigration
{
    internal static class AgentToolHelpers
    {
        internal static string EscapeName(string name)
        {
            return MemberHelper.EscapeURLName(name);
        }

        internal static Task<JToken> GetJsonAsync(Instance instance, string urlPath)
        {
            return SendRequestAsync(instance, urlPath, Method.GET, null);
        }

        /// <summary>
        /// Asks for JSON, and sends the body in compact form only when one is given. Callers always
        /// get a JToken back: empty or whitespace content becomes a JSON null, and content that
        /// fails to parse is wrapped as a string JValue rather than thrown.
        /// </summary>
        internal static async Task<JToken> SendRequestAsync(Instance instance, string urlPath, Method method, JToken body)
        {
            var request = new RestRequest(urlPath, method);
            request.AddHeader("Accept", "application/json");
            if (body != null)
                request.AddParameter("application/json", body.ToString(Newtonsoft.Json.Formatting.None), ParameterType.RequestBody);

            IRestResponse response;
            try
            {
                response = await instance.ExecuteRequestAsync(request).ConfigureAwait(false);
            }
            catch (APIException ex)
            {
                // Rewrapping lets callers catch one exception type for every failure; the original
                // stays available as InnerException.
                throw new Tm1RequestException(ex.Message, ex);
            }

            if (!response.IsSuccessful)
                throw new Tm1RequestException(BuildHttpErrorMessage(response));

            if (string.IsNullOrWhiteSpace(response.Content))
                return JValue.CreateNull();

            try { return JToken.Parse(response.Content); }
            catch (Newtonsoft.Json.JsonException) { return new JValue(response.Content); }
        }

        /// <summary>
        /// Adds $select=Name with "&amp;" when the path already has a query string and "?"
        /// otherwise, so "Dimensions('A')/Hierarchies" becomes
        /// "Dimensions('A')/Hierarchies?$select=Name". If the response object has no "value" array,
        /// the result is an empty list, and entries whose Name is missing or empty are dropped.
        /// </summary>
        internal static async Task<List<string>> GetElementNamesAsync(Instance instance, string path)
        {
            var json = await GetJsonAsync(instance,
                path + (path.Contains("?") ? "&" : "?") + "$select=Name").ConfigureAwait(false);
            var items = json["value"] as JArray;
            if (items == null) return new List<string>();
            return items
                .Select(h => (string)h["Name"])
                .Where(name => !string.IsNullOrEmpty(name))
                .ToList();
        }

        /// <summary>
        /// Tries three passes in priority order (exact ordinal, then case-insensitive, then
        /// normalized) and returns the first hit in enumeration order. For example, "net sales"
        /// against ["NetSales", "Net Sales"] returns "Net Sales" from the case-insensitive pass. A
        /// null list or a blank request returns null.
        /// </summary>
        internal static string FindBestMatch(IEnumerable<string> available, string requested)
        {
            if (available == null || string.IsNullOrWhiteSpace(requested)) return null;
            var list = available.Where(h => h != null).ToList();
            string exact       = list.FirstOrDefault(h => string.Equals(h, requested, StringComparison.Ordinal));
            if (exact != null) return exact;
            string ci          = list.FirstOrDefault(h => string.Equals(h, requested, StringComparison.OrdinalIgnoreCase));
            if (ci != null)    return ci;
            string norm        = Normalize(requested);
            return list.FirstOrDefault(h => AgentToolHelpers.Normalize(h) == norm);
        }

        /// <summary>
        /// A name qualifies when either normalized form contains the other; the shortest five are
        /// kept. For example, "sales" matches "Sales Region" and "Net Sales", and the list comes
        /// back as "Net Sales" (9 characters) before "Sales Region" (12).
        /// </summary>
        internal static List<string> FindSimilarNames(IEnumerable<string> available, string requested)
        {
            if (available == null || string.IsNullOrWhiteSpace(requested))
                return new List<string>();
            string norm = AgentToolHelpers.Normalize(requested);
            return available.Where(h => h != null && (AgentToolHelpers.Normalize(h).Contains(norm) || norm.Contains(AgentToolHelpers.Normalize(h))))
                .OrderBy(h => h.Length).Take(5).ToList();
        }

        /// <summary>
        /// Produces, for example, "No match in 'Region' for 'Europ'. (Similar names: Europe)." and
        /// leaves out the parenthesis when nothing is similar.
        /// </summary>
        internal static string BuildResultMessage(string dimension, string requested, IEnumerable<string> available)
        {
            List<string> suggestions = AgentToolHelpers.FindSimilarNames(available, requested);
            return "No match in '" + dimension + "' for '" + requested + "'." +
                (suggestions.Count > 0
                    ? " (Similar names: " + string.Join(", ", suggestions) + ")."
                    : string.Empty);
        }

        private static string Normalize(string name)
        {
            return new string(name.Where(ch => !char.IsWhiteSpace(ch)).ToArray()).ToLowerInvariant();
        }

        /// <summary>
        /// Uses a non-blank "status" token from a JSON error body when there is one. Otherwise it
        /// gives "HTTP &lt;code&gt; &lt;description&gt;" plus at most the first 300 characters of
        /// the body. For example, a 404 with the body "not found" yields "HTTP 404 Not Found: not
        /// found". Empty content fails to parse and so takes the second path.
        /// </summary>
        private static string BuildHttpErrorMessage(IRestResponse response)
        {
            string content = response.Content ?? string.Empty;
            try
            {
                var json = JToken.Parse(content);
                var status = (string)json.SelectToken("status");
                if (!string.IsNullOrWhiteSpace(status))
                    return status;
            }
            catch (Newtonsoft.Json.JsonException)
            {
                // Not JSON; fall through to raw content.
            }

            string excerpt = content.Length > 300 ? content.Substring(0, 300) : content;
            return "HTTP " + ((int)response.StatusCode) + " " + response.StatusDescription +
                (excerpt.Length > 0 ? ": " + excerpt : string.Empty);
        }
    }

    /// <summary>
    /// The one exception type SendRequestAsync raises, both for transport failures and for
    /// non-success HTTP responses.
    /// </summary>
    internal class Tm1RequestException : Exception
    {
        internal Tm1RequestException(string message) : base(message) { }
        internal Tm1RequestException(string message, Exception inner) : base(message, inner) { }
    }
}
