/*
 * Registers one tool on an ArcToolExecutor whose handler turns call arguments into a RestSharp
 * request against a TM1 instance. The handler checks the method and path, resolves the instance
 * through ArcToolExecutor.PickInstance, rewrites the relative path, then adds the header, query
 * parameters and body. It executes the request with instance.ExecuteRequestAsync. A success
 * returns the raw response content. A failure reports the status, method, URL and up to 500
 * characters of the body. Argument problems come back as failed results, but exceptions from
 * PickInstance propagate out of the handler's task.
 */
using System;
using Pelbedex.TM1.API;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace Pelbedex.TM1.AI.Tools.Arc
{
    /// <summary>
    /// single generic tool: performs a REST request against a TM1 instance.
    /// </summary>
    public static class GenericTool
    {
        public static void Register(ArcToolExecutor exec)
        {
            exec.Register(new ToolDefinition
            {
                Name = abo.aic.Md(),
                Description = abo.aic.PO(),
                Parameters = JObject.Parse(abo.aic.Po()),
                RequiresConfirmation = false,
                Category = abo.aic.PP()
            }, async call =>
            {
                // A missing argument key yields null here, and the check below turns that into a
                // failed result.
                string method = (string)call.Arguments[abo.aic.ME()];
                string path = (string)call.Arguments[abo.aic.MF()];
                if (string.IsNullOrEmpty(method) || string.IsNullOrEmpty(path))
                    return ToolResult.Fail(abo.aic.abH());
                // The path is rejected unless it begins with the abo.aic.CP() value, and rejected
                // if it contains the abo.aic.Kz() value.
                if (!path.StartsWith(abo.aic.CP()))
                    return ToolResult.Fail(abo.aic.abh());
                if (path.Contains(abo.aic.Kz()))
                    return ToolResult.Fail(abo.aic.abI());
                // Upper-casing first lets "get" and "GET" both parse to RestSharp.Method.GET.
                if (!Enum.TryParse<RestSharp.Method>(method.ToUpperInvariant(), out var restMethod))
                    return ToolResult.Fail(abo.aic.abi() + method);

                var instanceName = (string)call.Arguments[abo.aic.Mn()];
                var instance = ArcToolExecutor.PickInstance(instanceName);

                // Leading '/' characters are removed here. The URL built for error messages puts
                // the abo.aic.CP() value back between the base URL and the path.
                string relativePath = path.TrimStart('/');
                string baseUrl = instance.BaseUrl ?? abo.aic.y();
                // The path rewrite runs only when both the base URL and the path match their
                // patterns, ignoring case. Every match of abo.aic.abj() in the path is then
                // replaced with abo.aic.y().
                if (System.Text.RegularExpressions.Regex.IsMatch(baseUrl, abo.aic.abJ(), System.Text.RegularExpressions.RegexOptions.IgnoreCase) &&
                    System.Text.RegularExpressions.Regex.IsMatch(relativePath, abo.aic.abj(), System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    relativePath = System.Text.RegularExpressions.Regex.Replace(
                        relativePath, abo.aic.abj(), abo.aic.y(),
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                }

                var request = new RestRequest(relativePath, restMethod);
                request.AddHeader(abo.aic.aBX(), abo.aic.aBx());

                // The query argument is optional and must be a JSON object. Each property becomes
                // one query parameter, and a null value is replaced by abo.aic.y().
                if (call.Arguments[abo.aic.op()] is JObject query)
                    foreach (var kvp in query)
                        request.AddQueryParameter(kvp.Key, kvp.Value?.ToString() ?? abo.aic.y());

                var body = call.Arguments[abo.aic.abK()];
                // A body is attached only for methods other than GET, so a body sent with GET is
                // dropped. It is serialized without indentation.
                if (body != null && restMethod != RestSharp.Method.GET)
                    request.AddParameter(abo.aic.aBx(),
                        body.ToString(Formatting.None),
                        RestSharp.ParameterType.RequestBody);

                var fullUrl = baseUrl.TrimEnd('/') + abo.aic.CP() + relativePath;
                var response = await instance.ExecuteRequestAsync(request);

                if (!response.IsSuccessful)
                {
                    // The body excerpt is capped at 500 characters: a 1200-character error body
                    // keeps its first 500, and a 40-character body is kept whole.
                    var excerpt = (response.Content ?? abo.aic.y())
                        .Substring(0, Math.Min(500, (response.Content ?? abo.aic.y()).Length));
                    return ToolResult.Fail(
                        abo.aic.abk() + (int)response.StatusCode +
                        abo.aic.@do() + response.StatusDescription +
                        abo.aic.abL() + restMethod + abo.aic.@do() + fullUrl +
                        (string.IsNullOrEmpty(excerpt) ? abo.aic.y() : abo.aic.abl() + excerpt));
                }

                return ToolResult.Ok(response.Content);
            });
        }
    }
}
