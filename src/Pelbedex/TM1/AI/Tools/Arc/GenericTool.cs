/*
 * Registers one tool, rest_access, which sends an HTTP request chosen by the caller to a TM1
 * instance picked by ArcToolExecutor.ResolveInstance. The handler checks the method and path,
 * reconciles the path with the instance's base URL, builds a RestSharp request with an optional
 * query and body, and executes it through the instance. A success returns the raw response body; a
 * non-success status returns a failed result that carries the status and a truncated body.
 */
using System;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace Pelbedex.TM1.AI.Tools.Arc
{
    public static class GenericTool
    {
        public static void Register(ArcToolExecutor exec)
        {
            exec.RegisterTool(
                new ToolDefinition
                {
                    Name = "rest_access",
                    Description = "REST access for generic TM1 API using pelbedex.ARC.Api.Client package (/api only - package base = rest root).",
                    Parameters = JObject.Parse(@"{
""type"":""object"",""properties"":{
""method"":{""type"":""string"",""enum"":[""GET"",""POST"",""PATCH"",""DELETE""],""description"":""HTTP method.""},
""path"":{""type"":""string"",""description"":""Endpoint path starting with '/api'. Prefix '/api/' never repeat (package base path starts at rest root).""},
""instance"":{""type"":""string"",""description"":""Optional TM1 instance name already logged in. ALWAYS provide for TM1_NAME if given; never omit when instance name given. Call list_instances_logged_in when unsure of available instances.""},
""body"":{""description"":""Optional request body. SHOULD be given as a JSON object (e.g {\""Name\"":\""Sales\""}), not a stringified JSON like '{\""Name\"":\""Sales\""}'""}
},""required"":[""method"",""path"",""instance""]}"),
                    RequiresConfirmation = false,
                    Category = "TM1"
                },
                async call =>
                {
                    var method = (string)call.Arguments["method"];
                    var path = (string)call.Arguments["path"];

                    if (string.IsNullOrEmpty(method) || string.IsNullOrEmpty(path))
                        return ToolResult.Fail("method and path are required");

                    // Only the leading slash is checked here; the '/api' prefix itself is not
                    // enforced.
                    if (!path.StartsWith("/"))
                        return ToolResult.Fail("Path must start with '/api' (package base path = rest root), e.g '/api/v1/Dimensions'.");

                    if (path.Contains("//"))
                        return ToolResult.Fail("Invalid path: contains an empty '//' segment.");

                    // The method is parsed against RestSharp's Method enum after upper-casing, so
                    // 'get' becomes GET; names outside that enum fail here.
                    if (!Enum.TryParse<Method>(method.ToUpperInvariant(), out var httpMethod))
                        return ToolResult.Fail("Unsupported method: " + method);

                    // ResolveInstance throws when nothing is logged in or the name is unknown;
                    // inside this async handler that becomes a faulted task, not a failed result.
                    var instance = ArcToolExecutor.ResolveInstance((string)call.Arguments["instance"]);

                    var relativePath = path.TrimStart('/');
                    var baseUrl = instance.BaseUrl ?? "";

                    // Drop a leading version segment from the path when the base URL already ends in one.
                    if (Regex.IsMatch(baseUrl, @"/api/v\d+/?$", RegexOptions.IgnoreCase)
                        && Regex.IsMatch(relativePath, @"^(?:api/)?v\d+(?:/|$)", RegexOptions.IgnoreCase))
                    {
                        // Example: with a base URL ending in /api/v1, the path /api/v1/Dimensions
                        // first becomes api/v1/Dimensions and is cut here to Dimensions, so the
                        // version is not repeated.
                        relativePath = Regex.Replace(relativePath, @"^(?:api/)?v\d+(?:/|$)", "", RegexOptions.IgnoreCase);
                    }

                    var request = new RestRequest(relativePath, httpMethod);
                    request.AddHeader("Accept", "application/json");

                    // An optional 'query' object, not declared in the schema, turns each of its
                    // properties into a query parameter; null values become empty strings.
                    if (call.Arguments["query"] is JObject queryParams)
                    {
                        foreach (var p in queryParams)
                            request.AddQueryParameter(p.Key, p.Value?.ToString() ?? "");
                    }

                    var body = call.Arguments["body"];
                    string jsonBody = null;
                    // A body is sent for every method except GET, serialized as compact JSON.
                    if (body != null && httpMethod != Method.GET)
                    {
                        jsonBody = body.ToString(Newtonsoft.Json.Formatting.None);
                        request.AddParameter("application/json", jsonBody, ParameterType.RequestBody);
                    }

                    // Used only in the error message; the request itself is sent with relativePath
                    // against the instance's own base.
                    var fullUrl = baseUrl.TrimEnd('/') + "/" + relativePath;

                    var response = await instance.ExecuteRequestAsync(request);
                    if (!response.IsSuccessful)
                    {
                        // Keeps at most the first 500 characters of the response body.
                        var snippet = (response.Content ?? "").Substring(0, Math.Min(500, (response.Content ?? "").Length));
                        return ToolResult.Fail($"TM1 returned {(int)response.StatusCode} {response.StatusDescription} for {httpMethod} {fullUrl}"
                            + (string.IsNullOrEmpty(snippet) ? "" : $": {snippet}"));
                    }

                    return ToolResult.Ok(response.Content);
                });
        }
    }
}
