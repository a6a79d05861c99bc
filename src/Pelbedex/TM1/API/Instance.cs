/*
 * The client of one TM1 server's REST API (v1, OData style) and the named instances the add-in
 * is connected to. Every request carries basic authentication and the session cookie the server
 * set; an answer other than 2xx throws APIException with the status and the server's message.
 * Paths are relative to BaseUrl (http://host:port/api/v1); names in them are escaped by
 * MemberHelper.EscapeURLName. The requests are listed in the project's REST contract.
 */
using Newtonsoft.Json;
using Pelbedex.TM1.AI.Chat;
using Pelbedex.TM1.AI.Llm;
using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Pelbedex.TM1.API
{
    /// <summary>
    /// The connected instances by name (case-insensitive).
    /// </summary>
    public class Instances : Dictionary<string, Instance>
    {
        public static Instances Current { get; } = new Instances();

        public Instances() : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }

    public class APIException : Exception
    {
        public int StatusCode { get; }

        public APIException(int statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }
    }

    public class Instance
    {
        private const string MemberExpand = "Members($select=Name,UniqueName,Attributes;$expand=Element($select=Name,Type,Level))";
        private const string SubsetExpand = "Subset($select=Name,Alias,Expression;$expand=Hierarchy($select=Name;$expand=Dimension($select=Name)),Elements($select=Name))";
        private const string ElementSelect = "Name,Type,Index,Level,Attributes";

        private readonly RestClient client;

        /// <summary>
        /// The Applications tree read by the last GetApplications.
        /// </summary>
        private Content applications;

        public string Name { get; }

        /// <summary>
        /// The REST root, e.g. http://localhost:8010/api/v1.
        /// </summary>
        public string BaseUrl { get; }

        public bool IsLoggedIn { get; private set; }

        /// <summary>
        /// When set, cell reads and writes go to this sandbox.
        /// </summary>
        public string Sandbox { get; set; }

        /// <summary>
        /// Filled by LoadCubes (at login); null before.
        /// </summary>
        public CubeCollection Cubes { get; private set; }

        public Instance()
        {
        }

        public Instance(string name, string baseUrl, string user, string password)
        {
            Name = name;
            BaseUrl = baseUrl.TrimEnd('/');
            client = new RestClient(BaseUrl)
            {
                Authenticator = new HttpBasicAuthenticator(user, password),
                CookieContainer = new CookieContainer(),
            };
        }

        /// <summary>
        /// Opens the session; on success the cubes are loaded too.
        /// </summary>
        public async Task<bool> LoginAsync()
        {
            var response = await client.ExecuteAsync(Request(Method.GET, "ActiveUser", null, "$select", "Name,FriendlyName"));
            IsLoggedIn = response.IsSuccessful;
            if (IsLoggedIn)
            {
                await LoadCubes();
            }
            return IsLoggedIn;
        }

        public async Task<User> ActiveUser()
        {
            return (await SendAsync(Method.GET, "ActiveUser", null, "$select", "Name,FriendlyName")).ToObject<User>();
        }

        /// <summary>
        /// Sends a request built by the caller and returns the answer whatever its status; throws
        /// only when no answer came.
        /// </summary>
        public async Task<IRestResponse> ExecuteRequestAsync(RestRequest request)
        {
            var response = await client.ExecuteAsync(request);
            if (response.ResponseStatus != ResponseStatus.Completed)
            {
                throw new APIException(0, response.ErrorMessage);
            }
            return response;
        }

        // Metadata

        public async Task<Cube[]> LoadCubes()
        {
            var cubes = await GetValuesAsync<Cube>("Cubes", "$select", "Name", "$expand", "Dimensions($select=Name;$expand=Hierarchies($select=Name))");
            var collection = new CubeCollection();
            foreach (var cube in cubes)
            {
                collection[cube.Name] = cube;
            }
            Cubes = collection;
            return cubes;
        }

        public string[] CubeDimensions(string cube)
        {
            return Send(Method.GET, $"Cubes('{Esc(cube)}')/Dimensions", null, "$select", "Name")["value"].Select(d => (string)d["Name"]).ToArray();
        }

        public async Task<View[]> GetViews(string cube, bool isPrivate)
        {
            var views = await GetValuesAsync<View>($"Cubes('{Esc(cube)}')/{(isPrivate ? "PrivateViews" : "Views")}");
            foreach (var view in views)
            {
                view.Private = isPrivate;
            }
            return views;
        }

        public async Task<NativeView> GetNativeView(string cube, string view, bool isPrivate)
        {
            var expand = $"tm1.NativeView/Columns/{SubsetExpand},tm1.NativeView/Rows/{SubsetExpand},tm1.NativeView/Titles/{SubsetExpand},tm1.NativeView/Titles/Selected($select=Name)";
            return (await SendAsync(Method.GET, $"Cubes('{Esc(cube)}')/{(isPrivate ? "PrivateViews" : "Views")}('{Esc(view)}')", null, "$expand", expand)).ToObject<NativeView>();
        }

        public Task<Element[]> GetHierarchyElements(string dimension, string hierarchy)
        {
            return GetValuesAsync<Element>(Path(dimension, hierarchy) + "/Elements", "$select", ElementSelect);
        }

        public async Task<int> GetHierarchySize(string dimension, string hierarchy)
        {
            var response = Check(await client.ExecuteAsync(Request(Method.GET, Path(dimension, hierarchy) + "/Elements/$count", null)));
            return int.Parse(response.Content.Trim(), CultureInfo.InvariantCulture);
        }

        public async Task<Member> GetDefaultHierarchyMember(string dimension, string hierarchy)
        {
            return (await SendAsync(Method.GET, Path(dimension, hierarchy) + "/DefaultMember", null, "$select", "Name,UniqueName")).ToObject<Member>();
        }

        public async Task<List<ElementAttribute>> GetHierarchyAttributes(string dimension, string hierarchy)
        {
            return (await GetValuesAsync<ElementAttribute>(Path(dimension, hierarchy) + "/ElementAttributes", "$select", "Name,Type")).ToList();
        }

        public async Task<List<Subset>> GetSubsets(string dimension, string hierarchy)
        {
            return (await GetValuesAsync<Subset>(Path(dimension, hierarchy) + "/Subsets", "$select", "Name,Alias,Expression")).ToList();
        }

        public async Task<List<Subset>> GetPrivateSubsets(string dimension, string hierarchy)
        {
            return (await GetValuesAsync<Subset>(Path(dimension, hierarchy) + "/PrivateSubsets", "$select", "Name,Alias,Expression")).ToList();
        }

        /// <summary>
        /// The element at a 1-based position of the hierarchy, or of the subset when one is
        /// named; null when there is none.
        /// </summary>
        public async Task<Element> GetDimensionElement(string dimension, string hierarchy, double index, string subsetName)
        {
            var path = Path(dimension, hierarchy) + (string.IsNullOrEmpty(subsetName) ? "" : $"/Subsets('{Esc(subsetName)}')") + "/Elements";
            var skip = ((int)index - 1).ToString(CultureInfo.InvariantCulture);
            return (await GetValuesAsync<Element>(path, "$select", "Name", "$skip", skip, "$top", "1")).FirstOrDefault();
        }

        public async Task<Element> GetElementDetails(string dimension, string hierarchy, string element)
        {
            return (await SendAsync(Method.GET, $"{Path(dimension, hierarchy)}/Elements('{Esc(element)}')", null, "$select", ElementSelect)).ToObject<Element>();
        }

        /// <summary>
        /// Null when the element exists, else the server's message.
        /// </summary>
        public Task<string> CheckDimensionElement(string dimension, string hierarchy, string element)
        {
            return CheckAsync($"{Path(dimension, hierarchy)}/Elements('{Esc(element)}')");
        }

        public Task<string> CheckDimensionHierarchy(string dimension, string hierarchy)
        {
            return CheckAsync(Path(dimension, hierarchy));
        }

        public Task<string> CheckSubsetElement(string dimension, string hierarchy, string subset, string element, bool isPrivate)
        {
            return CheckAsync($"{Path(dimension, hierarchy)}/{(isPrivate ? "PrivateSubsets" : "Subsets")}('{Esc(subset)}')/Elements('{Esc(element)}')");
        }

        public Task<TIProcess[]> GetProcesses()
        {
            return GetValuesAsync<TIProcess>("Processes", "$select", "Name,Parameters");
        }

        public async Task<TIProcess> GetProcess(string name)
        {
            return (await SendAsync(Method.GET, $"Processes('{Esc(name)}')", null, "$select", "Name,Parameters")).ToObject<TIProcess>();
        }

        public async Task<string> GetErrorLog(string logFileName)
        {
            return Check(await client.ExecuteAsync(Request(Method.GET, $"ErrorLogFiles('{Esc(logFileName)}')/Content", null))).Content;
        }

        // MDX

        public async Task<Cellset> ExecuteMDX(string mdx)
        {
            return (await SendAsync(Method.POST, "ExecuteMDX", MdxBody(mdx), WithSandbox("$expand", "Cells($select=Ordinal,Value,FormattedValue)"))).ToObject<Cellset>();
        }

        /// <summary>
        /// The full cellset: cube, axes with hierarchies and members (attributes and element),
        /// and cell values.
        /// </summary>
        public Cellset ExecuteMDXActiveForm(string mdx)
        {
            var expand = $"Cube($select=Name),Axes($expand=Hierarchies($select=Name,UniqueName;$expand=Dimension($select=Name)),Tuples($expand={MemberExpand})),Cells($select=Ordinal,Value,FormattedValue)";
            return Send(Method.POST, "ExecuteMDX", MdxBody(mdx), WithSandbox("$expand", expand)).ToObject<Cellset>();
        }

        public async Task<MDXSetExpressionResult> ExecuteMDXSetExpression(string setExpression)
        {
            return (await SendAsync(Method.POST, "ExecuteMDXSetExpression", MdxBody(setExpression), WithSandbox("$select", "Cardinality", "$expand", $"Tuples($expand={MemberExpand})"))).ToObject<MDXSetExpressionResult>();
        }

        public Task<MDXSetExpressionResult> ExecuteMDXSetExpressionActiveForm(string setExpression)
        {
            return ExecuteMDXSetExpression(setExpression);
        }

        /// <summary>
        /// The cells with their properties; the base value ignores the sandbox. The cellset is
        /// kept, since each cell's drill-through link points into it.
        /// </summary>
        public async Task<MDXResult> GetCellProperties(string mdx, bool baseValue = false)
        {
            var expand = "Cells($select=Ordinal,Value,FormattedValue,Updateable,Annotated,HasDrillthrough,HasPicklist,PicklistValues,RuleDerived,Consolidated)";
            var query = baseValue ? new[] { "$expand", expand } : WithSandbox("$expand", expand);
            var result = (await SendAsync(Method.POST, "ExecuteMDX", MdxBody(mdx), query)).ToObject<MDXResult>();
            foreach (var cell in result.Cells ?? new Cell[0])
            {
                cell.DrillthroughScriptsLink = $"Cellsets('{Esc(result.ID)}')/Cells({cell.Ordinal})/DrillthroughScripts";
            }
            return result;
        }

        public Task<MDXResult> ExecuteMDXCheckPicklist(string mdx)
        {
            return GetCellProperties(mdx);
        }

        public Task<DrillthroughScript[]> ExecuteMDXDrillThrough(string drillthroughScriptsLink)
        {
            return GetValuesAsync<DrillthroughScript>(drillthroughScriptsLink);
        }

        public Task CellsetDelete(string cellsetId)
        {
            return SendAsync(Method.DELETE, $"Cellsets('{Esc(cellsetId)}')", null);
        }

        /// <summary>
        /// The annotations of the formula's cell.
        /// </summary>
        public async Task<Annotation[]> GetCellAnnotations(IDB cell)
        {
            var annotations = await GetValuesAsync<Annotation>($"Cubes('{Esc(cell.Cube)}')/Annotations", "$expand", "DimensionalContext($select=Name)");
            var elements = cell.Tuple.Select(m => m.Element).ToArray();
            return annotations.Where(a => a.DimensionalContext != null && a.DimensionalContext.Select(e => e.Name).SequenceEqual(elements, StringComparer.OrdinalIgnoreCase)).ToArray();
        }

        /// <summary>
        /// Stores the set as a private subset (with its expand-above flag) and returns it with
        /// its elements; its UniqueName can stand as a set in later MDX.
        /// </summary>
        public async Task<SessionSubset> CreateSessionSet(string dimension, string hierarchy, string setExpression, bool expandAbove, bool isRows)
        {
            var body = new JObject { ["Name"] = (isRows ? "R" : "C") + Guid.NewGuid().ToString("N"), ["Expression"] = setExpression, ["ExpandAbove"] = expandAbove };
            return (await SendAsync(Method.POST, Path(dimension, hierarchy) + "/PrivateSubsets", body, "$expand", "Elements($select=Name)")).ToObject<SessionSubset>();
        }

        /// <summary>
        /// Parsed in the client; no request.
        /// </summary>
        public MDXParserResponse ParseMDX(string mdx)
        {
            return MDXParserResponse.Parse(mdx);
        }

        // Write-back

        public Task UpdateCubeCell(IDB cell)
        {
            return UpdateCubeCells(new List<IDB> { cell }, Convert.ToString(cell.Value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Writes one value to every cell, one request per cube.
        /// </summary>
        public async Task UpdateCubeCells(List<IDB> cells, string value)
        {
            foreach (var cube in cells.GroupBy(c => c.Cube))
            {
                await SendAsync(Method.POST, $"Cubes('{Esc(cube.Key)}')/tm1.Update", UpdateBody(cube.Select(Bindings), value), WithSandbox());
            }
        }

        /// <summary>
        /// Data spreading: the value is the spreading command; a reference cube and cell are sent
        /// when the request has them.
        /// </summary>
        public async Task UpdateCubeCells(TM1CellUpdateRequest request)
        {
            var body = UpdateBody(request.Cells.Select(c => c.Tuple.Select(Binding).ToArray()), request.Value);
            if (request.ReferenceCell != null)
            {
                body["ReferenceCell@odata.bind"] = new JArray(request.ReferenceCell.Select(Binding));
                body["ReferenceCube@odata.bind"] = $"Cubes('{Quote(Unbracket(request.ReferenceCube))}')";
            }
            await SendAsync(Method.POST, $"Cubes('{Esc(Unbracket(request.Cube))}')/tm1.Update", body, WithSandbox());
        }

        /// <summary>
        /// One $batch request with a tm1.Update per cell; the answer holds a status per cell in
        /// the same order.
        /// </summary>
        public async Task<T> BatchUpdateCubeCells<T>(List<IDB> cells)
        {
            var sandbox = string.IsNullOrEmpty(Sandbox) ? "" : "?!sandbox=" + Esc(Sandbox);
            var requests = cells.Select((c, i) => new JObject
            {
                ["id"] = i.ToString(CultureInfo.InvariantCulture),
                ["method"] = "POST",
                ["url"] = $"Cubes('{Esc(c.Cube)}')/tm1.Update{sandbox}",
                ["headers"] = new JObject { ["Content-Type"] = "application/json" },
                ["body"] = UpdateBody(new[] { Bindings(c) }, Convert.ToString(c.Value, CultureInfo.InvariantCulture)),
            });
            return (await SendAsync(Method.POST, "$batch", new JObject { ["requests"] = new JArray(requests) })).ToObject<T>();
        }

        // Applications

        public async Task<Content> GetApplications()
        {
            var root = new Content { ID = "Applications", Name = "Applications" };
            await LoadContents(root, "Contents('Applications')");
            return applications = root;
        }

        /// <summary>
        /// The ID of the document with that name in the tree of the last GetApplications, or the
        /// name itself.
        /// </summary>
        public string ApplicationDocumentId(string name)
        {
            return AllContents(applications).FirstOrDefault(c => c.Name == name)?.ID ?? name;
        }

        /// <summary>
        /// The route is 'folder'/'subfolder'/.../'document ID'.
        /// </summary>
        public byte[] DownloadApplicationBytes(string route)
        {
            var path = string.Join("/", route.Split('/').Select(s => $"Contents('{Esc(s.Trim('\''))}')"));
            return Check(client.Execute(Request(Method.GET, path + "/Document/Content", null))).RawBytes;
        }

        /// <summary>
        /// Sends the prompt as one user message to the assistant at the Arc URL of the settings
        /// (POST /slice, through the chat's client) and returns the reply's text. The client sends
        /// no credentials, so the key is not sent; the payload carries the temperature but no token
        /// count.
        /// </summary>
        public string ArcAssistantRequest(string apiKey, string prompt, int maxTokens, float temperature)
        {
            var request = new ChatRequest
            {
                Messages = new List<ChatMessage> { new ChatMessage { Role = ChatRole.User, Content = prompt } },
                MaxTokens = maxTokens,
                Temperature = temperature,
            };
            return LlmClientFactory.Create(AddIn.Settings.UrlInUse).ChatAsync(request).Result.Text;
        }

        // Transport

        private RestRequest Request(Method method, string path, JObject body, params string[] query)
        {
            var request = new RestRequest(path, method);
            request.AddHeader("Accept", "application/json");
            for (int i = 0; i + 1 < query.Length; i += 2)
            {
                request.AddQueryParameter(query[i], query[i + 1]);
            }
            if (body != null)
            {
                request.AddParameter("application/json", body.ToString(Formatting.None), ParameterType.RequestBody);
            }
            return request;
        }

        private async Task<JToken> SendAsync(Method method, string path, JObject body, params string[] query)
        {
            return Parse(Check(await client.ExecuteAsync(Request(method, path, body, query))));
        }

        private JToken Send(Method method, string path, JObject body, params string[] query)
        {
            return Parse(Check(client.Execute(Request(method, path, body, query))));
        }

        private async Task<T[]> GetValuesAsync<T>(string path, params string[] query)
        {
            return (await SendAsync(Method.GET, path, null, query))["value"].ToObject<T[]>();
        }

        /// <summary>
        /// Null when the GET succeeds, else the server's message.
        /// </summary>
        private async Task<string> CheckAsync(string path)
        {
            try
            {
                await SendAsync(Method.GET, path, null, "$select", "Name");
                return null;
            }
            catch (APIException ex)
            {
                return ex.Message;
            }
        }

        private static IRestResponse Check(IRestResponse response)
        {
            if (response.IsSuccessful)
            {
                return response;
            }
            var message = response.Content;
            try
            {
                message = (string)JToken.Parse(response.Content ?? "").SelectToken("error.message") ?? message;
            }
            catch (JsonException)
            {
            }
            throw new APIException((int)response.StatusCode, string.IsNullOrEmpty(message) ? response.ErrorMessage ?? response.StatusDescription : message);
        }

        private static JToken Parse(IRestResponse response)
        {
            return string.IsNullOrWhiteSpace(response.Content) ? null : JToken.Parse(response.Content);
        }

        private string[] WithSandbox(params string[] query)
        {
            return string.IsNullOrEmpty(Sandbox) ? query : query.Concat(new[] { "!sandbox", Sandbox }).ToArray();
        }

        private async Task LoadContents(Content folder, string path)
        {
            folder.Contents = (await SendAsync(Method.GET, path + "/Contents", null, "$select", "ID,Name"))["value"].ToObject<List<Content>>();
            foreach (var item in folder.Contents.Where(c => c.Type != null && c.Type.EndsWith("Folder")))
            {
                await LoadContents(item, $"{path}/Contents('{Esc(item.ID)}')");
            }
        }

        private static IEnumerable<Content> AllContents(Content content)
        {
            return content == null ? Enumerable.Empty<Content>() : content.Contents.SelectMany(AllContents).Prepend(content);
        }

        private static JObject MdxBody(string mdx)
        {
            return new JObject { ["MDX"] = mdx };
        }

        private static JObject UpdateBody(IEnumerable<string[]> tuples, string value)
        {
            return new JObject
            {
                ["Cells"] = new JArray(tuples.Select(t => new JObject { ["Tuple@odata.bind"] = new JArray(t) })),
                ["Value"] = value,
            };
        }

        private static string[] Bindings(IDB cell)
        {
            return cell.Tuple.Select(m => Binding(m.Dimension, m.Hierarchy, m.Element)).ToArray();
        }

        /// <summary>
        /// [d].[h].[e] (or [d].[e]) as an element binding.
        /// </summary>
        private static string Binding(string uniqueName)
        {
            var parts = MemberHelper.SplitMDXName(uniqueName);
            return Binding(parts[0], parts.Length > 2 ? parts[1] : null, parts[parts.Length - 1]);
        }

        private static string Binding(string dimension, string hierarchy, string element)
        {
            return $"Dimensions('{Quote(dimension)}')/Hierarchies('{Quote(string.IsNullOrEmpty(hierarchy) ? dimension : hierarchy)}')/Elements('{Quote(element)}')";
        }

        private static string Path(string dimension, string hierarchy)
        {
            return $"Dimensions('{Esc(dimension)}')/Hierarchies('{Esc(string.IsNullOrEmpty(hierarchy) ? dimension : hierarchy)}')";
        }

        private static string Esc(string name) => MemberHelper.EscapeURLName(name);

        private static string Quote(string name) => name.Replace("'", "''");

        private static string Unbracket(string name)
        {
            return name.StartsWith("[") && name.EndsWith("]") ? name.Substring(1, name.Length - 2).Replace("]]", "]") : name;
        }
    }
}
