// Stands in for a TM1 server's REST API (listener, sessions and the requests the add-in sends) for the add-in's tests and host example.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Tm1Server
{
    public class HttpError : Exception
    {
        public int Status;
        public string Code;
        public HttpError(int status, string code, string message) : base(message) { Status = status; Code = code; }
    }

    class Reply
    {
        public int Status = 200;
        public string Type = "application/json; charset=utf-8";
        public byte[] Body;
    }

    static class Program
    {
        static Model model;
        static readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
        static readonly Dictionary<string, Query> cellsets = new Dictionary<string, Query>();
        static readonly Dictionary<string, List<Subset>> privateSubsets = new Dictionary<string, List<Subset>>(StringComparer.OrdinalIgnoreCase);

        // mono Tm1Server.exe <port> <model.json>
        static void Main(string[] args)
        {
            model = Model.Load(args[1]);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("TM1 stand-in listening on http://127.0.0.1:" + args[0] + "/api/v1/");
            while (true) Handle(listener.GetContext());
        }

        static void Handle(HttpListenerContext ctx)
        {
            var raw = ctx.Request.RawUrl;
            int q = raw.IndexOf('?');
            var path = q < 0 ? raw : raw.Substring(0, q);
            var body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            Reply reply;
            try
            {
                var user = Authenticate(ctx);
                reply = path.StartsWith("/api/v1/") ? Run(ctx.Request.HttpMethod, path.Substring(8), q < 0 ? "" : raw.Substring(q + 1), body, user) : NotFoundReply(path);
            }
            catch (HttpError e) { reply = Error(e.Status, e.Code, e.Message); }
            catch (Exception e) { reply = Error(500, "InternalError", e.Message); }
            ctx.Response.StatusCode = reply.Status;
            ctx.Response.ContentType = reply.Type;
            if (reply.Body != null) ctx.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            ctx.Response.Close();
        }

        // Basic auth against the model's users (a session cookie is set), or a known TM1SessionId cookie.
        static string Authenticate(HttpListenerContext ctx)
        {
            var header = ctx.Request.Headers["Authorization"];
            var cookie = ctx.Request.Cookies["TM1SessionId"];
            sessions.TryGetValue(cookie?.Value ?? "", out var sessionUser);
            if (header != null && header.StartsWith("Basic "))
            {
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(new[] { ':' }, 2);
                var user = model.Users.FirstOrDefault(u => Model.Same(u.Name, pair[0]) && pair.Length == 2 && u.Password == pair[1]);
                if (user == null) throw new HttpError(401, "Unauthorized", "Invalid user name or password");
                if (sessionUser != user.Name)
                {
                    var id = Guid.NewGuid().ToString("N");
                    sessions[id] = user.Name;
                    ctx.Response.AppendHeader("Set-Cookie", "TM1SessionId=" + id + "; Path=/; HttpOnly");
                }
                return user.Name;
            }
            return sessionUser ?? throw new HttpError(401, "Unauthorized", "Authentication required");
        }

        static Reply Run(string method, string path, string query, string body, string user)
        {
            try { return Route(method, path, ParseQuery(query), body, user); }
            catch (HttpError e) { return Error(e.Status, e.Code, e.Message); }
            catch (MdxException e) { return Error(400, "MdxError", e.Message); }
            catch (JsonException e) { return Error(400, "InvalidRequest", e.Message); }
            catch (Exception e) { return Error(500, "InternalError", e.Message); }
        }

        static NameValueCollection ParseQuery(string query)
        {
            var result = new NameValueCollection();
            foreach (var pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = pair.Split(new[] { '=' }, 2);
                result[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
            }
            return result;
        }

        // Path segments: Name, or Name('key') with the OData literal unescaped, or Name(key).
        static List<(string Name, string Key)> Segments(string path) =>
            Regex.Matches(path, @"([^/(]+)(?:\((?:'((?:[^']|'')*)'|([^)']*))\))?").Cast<Match>()
                .Select(m => (Uri.UnescapeDataString(m.Groups[1].Value), m.Groups[2].Success ? Uri.UnescapeDataString(m.Groups[2].Value).Replace("''", "'") : m.Groups[3].Success ? m.Groups[3].Value : null))
                .ToList();

        static Reply Route(string method, string path, NameValueCollection query, string body, string user)
        {
            var s = Segments(path);
            if (s.Count > 0 && s[0].Name == "Contents" && method == "GET") return ContentsRoute(s);
            string K(int i) => s[i].Key;
            switch (method + " " + string.Join("/", s.Select(x => x.Name + (x.Key != null ? "()" : ""))))
            {
                case "GET ActiveUser":
                    {
                        var u = model.Users.First(x => x.Name == user);
                        return Json(new { u.Name, FriendlyName = u.FriendlyName ?? u.Name });
                    }
                case "GET Cubes":
                    return List(model.Cubes.Select(c => new { c.Name, Dimensions = c.Dims.Select(d => new { d.Name, Hierarchies = new[] { new { d.Name } } }) }));
                case "GET Cubes()/Dimensions":
                    return List(Cube(K(0)).Dims.Select(d => new { d.Name }));
                case "GET Cubes()/Views":
                case "GET Cubes()/PrivateViews":
                    return List(Cube(K(0)).Views.Where(v => v.Private == (s[1].Name == "PrivateViews")).Select(ViewJson));
                case "GET Cubes()/Views()":
                case "GET Cubes()/PrivateViews()":
                    return Json(FullViewJson(Cube(K(0)).View(K(1), s[1].Name == "PrivateViews") ?? throw NotFound(K(1)), user));
                case "GET Cubes()/Annotations":
                    return List(Cube(K(0)).Annotations.Select(a => new { ID = a.Id, a.Text, a.Creator, a.Created, LastUpdated = a.Created, LastUpdatedBy = a.Creator, commentValue = a.Text, DimensionalContext = a.Tuple.Select(n => new { Name = n }) }));
                case "POST Cubes()/tm1.Update":
                    Update(Cube(K(0)), JObject.Parse(body));
                    return new Reply { Status = 204 };
                case "GET Dimensions":
                    return List(model.Dimensions.Select(d => new { d.Name }));
                case "GET Dimensions()/Hierarchies":
                    return List(new[] { new { Dim(K(0)).Name } });
                case "GET Dimensions()/Hierarchies()":
                    return Json(new { Hier(K(0), K(1)).Name });
                case "GET Dimensions()/Hierarchies()/Elements":
                    return List(Page(Hier(K(0), K(1)).Elements, query).Select(ElementJson));
                case "GET Dimensions()/Hierarchies()/Elements/$count":
                    return new Reply { Type = "text/plain; charset=utf-8", Body = Encoding.UTF8.GetBytes(Hier(K(0), K(1)).Elements.Count.ToString()) };
                case "GET Dimensions()/Hierarchies()/Elements()":
                    return Json(ElementJson(Hier(K(0), K(1)).Element(K(2)) ?? throw NotFound(K(2))));
                case "GET Dimensions()/Hierarchies()/DefaultMember":
                    {
                        var e = Hier(K(0), K(1)).Default;
                        return Json(new { e.Name, e.UniqueName });
                    }
                case "GET Dimensions()/Hierarchies()/ElementAttributes":
                    return List(Hier(K(0), K(1)).Attributes);
                case "GET Dimensions()/Hierarchies()/Subsets":
                case "GET Dimensions()/Hierarchies()/PrivateSubsets":
                    return List(Subsets(Hier(K(0), K(1)), s[2].Name, user).Select(x => new { x.Name, Alias = x.Alias ?? "", x.Expression }));
                case "GET Dimensions()/Hierarchies()/Subsets()/Elements":
                case "GET Dimensions()/Hierarchies()/PrivateSubsets()/Elements":
                    return List(Page(SubsetElements(K(0), K(1), s[2].Name, K(2), user), query).Select(ElementJson));
                case "GET Dimensions()/Hierarchies()/Subsets()/Elements()":
                case "GET Dimensions()/Hierarchies()/PrivateSubsets()/Elements()":
                    return Json(ElementJson(SubsetElements(K(0), K(1), s[2].Name, K(2), user).FirstOrDefault(e => Model.Same(e.Name, K(3))) ?? throw NotFound(K(3))));
                case "POST Dimensions()/Hierarchies()/PrivateSubsets":
                    {
                        var dim = Hier(K(0), K(1));
                        var b = JObject.Parse(body);
                        var subset = new Subset { Name = (string)b["Name"], Expression = (string)b["Expression"], ExpandAbove = (bool?)b["ExpandAbove"] ?? false };
                        var elements = MdxFor(user).SubsetSet(dim, subset).Select(t => t[0]).ToList();
                        subset.Elements = elements.Select(e => e.Name).ToList();
                        var list = Privates(user, dim);
                        list.RemoveAll(x => Model.Same(x.Name, subset.Name));
                        list.Add(subset);
                        return Json(new { subset.Name, UniqueName = "[" + dim.Name + "].[" + dim.Name + "].[" + subset.Name + "]", subset.Expression, subset.ExpandAbove, Elements = elements.Select(e => new { e.Name }) }, 201);
                    }
                case "GET Processes":
                    return List(model.Processes);
                case "GET Processes()":
                    return Json(model.Process(K(0)) ?? throw NotFound(K(0)));
                case "GET Chores":
                    return List(model.Chores);
                case "GET ErrorLogFiles()/Content":
                    return new Reply { Type = "text/plain; charset=utf-8", Body = Encoding.UTF8.GetBytes(model.ErrorLogFiles.TryGetValue(K(0), out var text) ? text : throw NotFound(K(0))) };
                case "POST ExecuteMDX":
                    {
                        var q = MdxFor(user, (string)JObject.Parse(body)["MDX"]).ParseQuery();
                        var id = Guid.NewGuid().ToString("N");
                        cellsets[id] = q;
                        return Json(CellsetJson(id, q), 201);
                    }
                case "POST ExecuteMDXSetExpression":
                    {
                        var set = MdxFor(user, (string)JObject.Parse(body)["MDX"]).ParseSet();
                        return Json(new { Cardinality = set.Count, Tuples = set.Select((t, i) => new { Ordinal = i, Members = t.Select(MemberJson) }) }, 201);
                    }
                case "GET Cellsets()/Cells()/DrillthroughScripts":
                    {
                        var q = cellsets.TryGetValue(K(0), out var found) ? found : throw NotFound(K(0));
                        if (!int.TryParse(K(1), out var ordinal) || ordinal < 0 || ordinal >= q.Axes.Aggregate(1, (n, a) => n * a.Count)) throw NotFound(K(1));
                        return List(q.Cube.DrillthroughScripts);
                    }
                case "DELETE Cellsets()":
                    if (!cellsets.Remove(K(0))) throw NotFound(K(0));
                    return new Reply { Status = 204 };
                case "POST $batch":
                    return Json(new { responses = ((JArray)JObject.Parse(body)["requests"]).Select(r => BatchItem((JObject)r, user)) });
            }
            throw NotFound(path);
        }

        // ---- helpers ----

        static HttpError NotFound(string name) => new HttpError(404, "NotFound", "\"" + name + "\" can not be found");
        static Reply NotFoundReply(string name) { var e = NotFound(name); return Error(e.Status, e.Code, e.Message); }

        static Reply Json(object o, int status = 200) => new Reply { Status = status, Body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(o)) };
        static Reply List(IEnumerable<object> items) => Json(new { value = items });
        static Reply Error(int status, string code, string message) => Json(new { error = new { code, message } }, status);

        static Cube Cube(string name) => model.Cube(name) ?? throw NotFound(name);
        static Dimension Dim(string name) => model.Dimension(name) ?? throw NotFound(name);
        static Dimension Hier(string dimension, string hierarchy)
        {
            var dim = Dim(dimension);
            return Model.Same(hierarchy, dim.Name) ? dim : throw NotFound(hierarchy);
        }

        static IEnumerable<T> Page<T>(IEnumerable<T> items, NameValueCollection query)
        {
            if (query["$skip"] != null) items = items.Skip(int.Parse(query["$skip"]));
            if (query["$top"] != null) items = items.Take(int.Parse(query["$top"]));
            return items;
        }

        static List<Subset> Privates(string user, Dimension dim)
        {
            var key = user + "/" + dim.Name;
            if (!privateSubsets.TryGetValue(key, out var list)) privateSubsets[key] = list = new List<Subset>();
            return list;
        }

        static List<Subset> Subsets(Dimension dim, string kind, string user) => kind == "PrivateSubsets" ? Privates(user, dim) : dim.Subsets;

        static List<Element> SubsetElements(string dimension, string hierarchy, string kind, string name, string user)
        {
            var dim = Hier(dimension, hierarchy);
            var subset = Subsets(dim, kind, user).FirstOrDefault(x => Model.Same(x.Name, name)) ?? throw NotFound(name);
            return MdxFor(user).SubsetSet(dim, subset).Select(t => t[0]).ToList();
        }

        static Mdx MdxFor(string user, string text = "") => new Mdx(model, d => Privates(user, d), text ?? "");

        // ---- JSON shapes ----

        static Dictionary<string, string> AttributesOf(Element e) =>
            e.Calc != null ? new Dictionary<string, string>() : e.Dimension.Attributes.ToDictionary(a => a.Name, a => e.Attributes.TryGetValue(a.Name, out var v) ? v : "");

        static object ElementJson(Element e) => new { e.Name, e.Type, e.Index, e.Level, Attributes = AttributesOf(e) };

        static object MemberJson(Element e) =>
            new { e.Name, e.UniqueName, Attributes = AttributesOf(e), Element = e.Calc != null ? null : (object)new { e.Name, e.Type, e.Level } };

        static object CellsetJson(string id, Query q) => new
        {
            ID = id,
            Cube = new { q.Cube.Name },
            Axes = q.Axes.Select((a, i) => new
            {
                Ordinal = i,
                Cardinality = a.Count,
                Hierarchies = a.Dims.Select(d => new { d.Name, UniqueName = "[" + d.Name + "].[" + d.Name + "]", Dimension = new { d.Name } }),
                Tuples = a.Select((t, j) => new { Ordinal = j, Members = t.Select(MemberJson) })
            }),
            Cells = Cells.Combinations(q.Axes).Select((c, i) => CellJson(q.Cube, i, Cells.FullTuple(q.Cube, q.Where, c)))
        };

        static object CellJson(Cube cube, int ordinal, Element[] tuple)
        {
            var value = Cells.Value(cube, tuple);
            // A picklist is an element attribute "Picklist" of the form static:a:b:c.
            var picklist = tuple.Select(e => e.Attributes.TryGetValue("Picklist", out var p) ? p : null).FirstOrDefault(p => p != null);
            return new
            {
                Ordinal = ordinal,
                Value = value,
                FormattedValue = Cells.Format(value),
                Updateable = tuple.Any(e => e.Calc != null) ? 0 : 1,
                Annotated = cube.Annotations.Any(a => a.Tuple.Select((n, i) => Model.Same(n, tuple[i].Name)).All(x => x)),
                HasDrillthrough = cube.DrillthroughScripts.Count > 0,
                HasPicklist = picklist != null,
                PicklistValues = picklist?.Split(':').Skip(1).ToArray(),
                RuleDerived = false,
                Consolidated = Cells.IsConsolidated(tuple)
            };
        }

        static Dictionary<string, object> ViewJson(View v) => v.Mdx != null
            ? new Dictionary<string, object> { ["@odata.type"] = "#ibm.tm1.api.v1.MDXView", ["Name"] = v.Name, ["MDX"] = v.Mdx, ["Meta"] = new { v.Aliases } }
            : new Dictionary<string, object> { ["@odata.type"] = "#ibm.tm1.api.v1.NativeView", ["Name"] = v.Name };

        static Dictionary<string, object> FullViewJson(View v, string user)
        {
            var json = ViewJson(v);
            if (v.Mdx != null) return json;
            json["SuppressEmptyColumns"] = v.SuppressEmptyColumns;
            json["SuppressEmptyRows"] = v.SuppressEmptyRows;
            json["Columns"] = v.Columns.Select(a => new { Subset = AxisSubsetJson(a, user) });
            json["Rows"] = v.Rows.Select(a => new { Subset = AxisSubsetJson(a, user) });
            json["Titles"] = v.Titles.Select(a => new { Subset = AxisSubsetJson(a, user), Selected = new { Name = a.Selected } });
            return json;
        }

        // A view axis's subset: a named public subset, or an unnamed one from the axis's elements or expression.
        static object AxisSubsetJson(ViewAxis a, string user)
        {
            var dim = Dim(a.Dimension);
            var subset = a.Subset != null ? dim.Subset(a.Subset) ?? throw NotFound(a.Subset) : new Subset { Name = "", Alias = a.Alias, Expression = a.Expression, Elements = a.Elements };
            return new
            {
                subset.Name,
                Alias = subset.Alias ?? "",
                subset.Expression,
                Hierarchy = new { dim.Name, Dimension = new { dim.Name } },
                Elements = MdxFor(user).SubsetSet(dim, subset).Select(t => new { t[0].Name })
            };
        }

        // ---- write-back ----

        // tm1.Update: every cell of Cells gets Value (a number, a text or a spreading command).
        static void Update(Cube cube, JObject body)
        {
            var refCube = body["ReferenceCube@odata.bind"] != null ? Cube(Segments((string)body["ReferenceCube@odata.bind"])[0].Key) : cube;
            var reference = body["ReferenceCell@odata.bind"] is JArray r ? Tuple(refCube, r) : null;
            foreach (var c in (JArray)body["Cells"]) Cells.Write(cube, Tuple(cube, (JArray)c["Tuple@odata.bind"]), (string)body["Value"], refCube, reference);
        }

        // A tuple from bindings Dimensions('d')/Hierarchies('h')/Elements('e'), in the cube's dimension order.
        static Element[] Tuple(Cube cube, JArray bindings)
        {
            var tuple = new Element[cube.Dims.Count];
            foreach (string binding in bindings)
            {
                var s = Segments(binding);
                var dim = Hier(s[0].Key, s[1].Key);
                int i = cube.Dims.IndexOf(dim);
                if (i < 0) throw new HttpError(400, "InvalidTuple", "Dimension \"" + dim.Name + "\" is not in cube \"" + cube.Name + "\"");
                tuple[i] = dim.Element(s[2].Key) ?? throw NotFound("[" + dim.Name + "].[" + dim.Name + "].[" + s[2].Key + "]");
            }
            if (tuple.Contains(null)) throw new HttpError(400, "InvalidTuple", "The tuple does not name every dimension of cube \"" + cube.Name + "\"");
            return tuple;
        }

        static JObject BatchItem(JObject request, string user)
        {
            var url = (string)request["url"];
            int q = url.IndexOf('?');
            var reply = Run((string)request["method"], q < 0 ? url : url.Substring(0, q), q < 0 ? "" : url.Substring(q + 1), request["body"]?.ToString(Formatting.None) ?? "", user);
            var item = new JObject { ["id"] = request["id"], ["status"] = reply.Status };
            if (reply.Body != null) item["body"] = reply.Type.StartsWith("application/json") ? JToken.Parse(Encoding.UTF8.GetString(reply.Body)) : Encoding.UTF8.GetString(reply.Body);
            return item;
        }

        // ---- Applications (Contents) ----

        static Reply ContentsRoute(List<(string Name, string Key)> s)
        {
            if (s[0].Key != "Applications") throw NotFound(s[0].Key);
            var node = new Content { Name = "Applications", Type = "Folder", Contents = model.Applications };
            int i = 1;
            for (; i < s.Count && s[i].Name == "Contents" && s[i].Key != null; i++)
                node = node.Contents.FirstOrDefault(c => Model.Same(c.Name, s[i].Key)) ?? throw NotFound(s[i].Key);
            var rest = string.Join("/", s.Skip(i).Select(x => x.Name));
            if (rest == "Contents") return List(node.Contents.Select(ContentJson));
            if (rest == "Document/Content" && node.Bytes != null) return new Reply { Type = "application/octet-stream", Body = node.Bytes };
            if (rest == "") return Json(ContentJson(node));
            throw NotFound(rest);
        }

        static Dictionary<string, object> ContentJson(Content c) =>
            new Dictionary<string, object> { ["@odata.type"] = "#ibm.tm1.api.v1." + c.Type, ["ID"] = c.Name, ["Name"] = c.Name };
    }
}
