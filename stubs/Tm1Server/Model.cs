// Stands in for a TM1 server's model (cubes, dimensions, elements, subsets, views, processes, cells) for the add-in's tests and host example.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Tm1Server
{
    public class Model
    {
        public List<User> Users = new List<User>();
        public List<Dimension> Dimensions = new List<Dimension>();
        public List<Cube> Cubes = new List<Cube>();
        public List<Process> Processes = new List<Process>();
        public List<Chore> Chores = new List<Chore>();
        public Dictionary<string, string> ErrorLogFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<Content> Applications = new List<Content>();

        public static Model Load(string path)
        {
            var model = JsonConvert.DeserializeObject<Model>(File.ReadAllText(path));
            foreach (var d in model.Dimensions) d.Link();
            foreach (var c in model.Cubes) c.Link(model);
            return model;
        }

        public Dimension Dimension(string name) => Dimensions.FirstOrDefault(d => Same(d.Name, name));
        public Cube Cube(string name) => Cubes.FirstOrDefault(c => Same(c.Name, name));
        public Process Process(string name) => Processes.FirstOrDefault(p => Same(p.Name, name));

        public static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    public class User
    {
        public string Name, Password, FriendlyName;
    }

    public class AttributeDef
    {
        public string Name, Type;
    }

    public class Element
    {
        public string Name, Type;
        public Dictionary<string, double> Parents = new Dictionary<string, double>();
        public Dictionary<string, string> Attributes = new Dictionary<string, string>();
        [JsonIgnore] public Dimension Dimension;
        [JsonIgnore] public List<Element> Children = new List<Element>();
        [JsonIgnore] public List<double> Weights = new List<double>();
        [JsonIgnore] public int Index;
        [JsonIgnore] public Mdx.Calc Calc;

        public bool IsConsolidated => Type == "Consolidated";
        public bool IsString => Type == "String";
        public int Level => Children.Count == 0 ? 0 : 1 + Children.Max(c => c.Level);
        public string UniqueName => "[" + Dimension.Name + "].[" + Dimension.Name + "].[" + Name + "]";
        public IEnumerable<Element> ParentElements => Dimension.Elements.Where(e => e.Children.Contains(this));
    }

    public class Subset
    {
        public string Name, Alias, Expression;
        public List<string> Elements;
        public bool ExpandAbove;
    }

    public class Dimension
    {
        public string Name;
        public List<AttributeDef> Attributes = new List<AttributeDef>();
        public List<Element> Elements = new List<Element>();
        public List<Subset> Subsets = new List<Subset>();

        public void Link()
        {
            for (int i = 0; i < Elements.Count; i++)
            {
                var e = Elements[i];
                e.Dimension = this;
                e.Index = i + 1;
                foreach (var p in e.Parents)
                {
                    var parent = Element(p.Key);
                    parent.Children.Add(e);
                    parent.Weights.Add(p.Value);
                }
            }
        }

        // An element by name or by the value of an alias attribute.
        public Element Element(string name) =>
            Elements.FirstOrDefault(e => Model.Same(e.Name, name)) ??
            Elements.FirstOrDefault(e => Attributes.Any(a => a.Type == "Alias" && e.Attributes.TryGetValue(a.Name, out var v) && Model.Same(v, name)));

        public Subset Subset(string name) => Subsets.FirstOrDefault(s => Model.Same(s.Name, name));

        public IEnumerable<Element> Roots => Elements.Where(e => !e.ParentElements.Any());

        // Depth-first order: each element followed by its children.
        public List<Element> HierarchyOrder()
        {
            var list = new List<Element>();
            void Walk(Element e) { if (list.Contains(e)) return; list.Add(e); foreach (var c in e.Children) Walk(c); }
            foreach (var r in Roots) Walk(r);
            return list;
        }

        public Element Default => Elements[0];
    }

    public class CellValue
    {
        public List<string> Tuple;
        public object Value;
    }

    public class View
    {
        public string Name, Mdx;
        public Dictionary<string, string> Aliases = new Dictionary<string, string>();
        public bool Private, SuppressEmptyColumns, SuppressEmptyRows;
        public List<ViewAxis> Columns = new List<ViewAxis>(), Rows = new List<ViewAxis>(), Titles = new List<ViewAxis>();
    }

    public class ViewAxis
    {
        public string Dimension, Subset, Alias, Expression, Selected;
        public List<string> Elements;
    }

    public class Parameter
    {
        public string Name, Prompt, Type;
        public object Value;
    }

    public class Process
    {
        public string Name;
        public List<Parameter> Parameters = new List<Parameter>();
    }

    public class Chore
    {
        public string Name;
    }

    // A folder (with Contents) or a document (with its bytes) of the Applications tree.
    public class Content
    {
        public string Name, Type;
        public byte[] Bytes;
        public List<Content> Contents = new List<Content>();
    }

    public class Annotation
    {
        public string Id, Text, Creator, Created;
        public List<string> Tuple;
    }

    public class DrillthroughScript
    {
        public string Name, Type;
    }

    public class Cube
    {
        public string Name;
        public List<string> Dimensions = new List<string>();
        public List<View> Views = new List<View>();
        public List<CellValue> Cells = new List<CellValue>();
        public List<Annotation> Annotations = new List<Annotation>();
        public List<DrillthroughScript> DrillthroughScripts = new List<DrillthroughScript>();
        [JsonIgnore] public List<Dimension> Dims;
        [JsonIgnore] public Dictionary<string, object> Store = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public void Link(Model model)
        {
            Dims = Dimensions.Select(model.Dimension).ToList();
            foreach (var c in Cells) Store[Key(c.Tuple.Select((n, i) => Dims[i].Element(n)).ToArray())] = c.Value;
        }

        public static string Key(Element[] tuple) => string.Join("\u0001", tuple.Select(e => e.Name));

        public View View(string name, bool isPrivate) => Views.FirstOrDefault(v => Model.Same(v.Name, name) && v.Private == isPrivate);
    }
}
