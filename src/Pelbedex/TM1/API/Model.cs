/*
 * The TM1 metadata objects as the REST API returns them: cubes, dimensions, hierarchies,
 * elements, subsets, views, processes, the active user, annotations, drill-through scripts and
 * application contents. Property names follow the JSON the server sends.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Pelbedex.TM1.API
{
    public class NameResult
    {
        public string Name { get; set; }
    }

    public class Cube
    {
        public string Name { get; set; }

        public Dimension[] Dimensions { get; set; }

        public int DimensionCount => Dimensions == null ? 0 : Dimensions.Length;
    }

    /// <summary>
    /// The cubes of an instance by name; names compare case-insensitively as in TM1.
    /// </summary>
    public class CubeCollection : Dictionary<string, Cube>
    {
        public CubeCollection() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public Cube GetByName(string name)
        {
            return TryGetValue(name, out var cube) ? cube : null;
        }
    }

    public class Dimension : NameResult
    {
        public Hierarchy[] Hierarchies { get; set; }
    }

    public class Hierarchy : NameResult
    {
        public string UniqueName { get; set; }

        public Dimension Dimension { get; set; }

        public Subset[] Subsets { get; set; }

        public Subset[] PrivateSubsets { get; set; }

        public ElementAttribute[] ElementAttributes { get; set; }
    }

    public static class ElementTypes
    {
        public const string N = "Numeric";
    }

    public class Element
    {
        public string Name { get; set; }

        /// <summary>
        /// Numeric, String or Consolidated.
        /// </summary>
        public string Type { get; set; }

        public int Index { get; set; }

        /// <summary>
        /// 0 for a leaf.
        /// </summary>
        public int Level { get; set; }

        public Dictionary<string, string> Attributes { get; set; }
    }

    public class ElementAttribute
    {
        public string Name { get; set; }

        public string Type { get; set; }
    }

    public class Subset
    {
        public string Name { get; set; }

        public string Alias { get; set; }

        public string Expression { get; set; }

        public Hierarchy Hierarchy { get; set; }

        public Element[] Elements { get; set; }
    }

    public class SessionSubset
    {
        public string UniqueName { get; set; }

        public string Expression { get; set; }

        public Element[] Elements { get; set; }
    }

    public class View
    {
        public string Name { get; set; }

        /// <summary>
        /// The OData type of the view, e.g. #ibm.tm1.api.v1.MDXView or #ibm.tm1.api.v1.NativeView.
        /// </summary>
        [JsonProperty("@odata.type")]
        public string Type { get; set; }

        public string MDX { get; set; }

        [JsonProperty("Meta")]
        public ViewMeta ViewMeta { get; set; }

        /// <summary>
        /// Set by the client from the collection the view was read from.
        /// </summary>
        public bool Private { get; set; }
    }

    public class ViewMeta
    {
        public Dictionary<string, string> Aliases { get; set; }
    }

    public class NativeView
    {
        public string Name { get; set; }

        public bool SuppressEmptyColumns { get; set; }

        public bool SuppressEmptyRows { get; set; }

        public Column[] Columns { get; set; }

        public Row[] Rows { get; set; }

        public Title[] Titles { get; set; }
    }

    public class Column
    {
        public Subset Subset { get; set; }
    }

    public class Row
    {
        public Subset Subset { get; set; }
    }

    public class Title
    {
        public Subset Subset { get; set; }

        public Element Selected { get; set; }
    }

    public class TIProcess
    {
        public string Name { get; set; }

        public Parameter[] Parameters { get; set; }
    }

    public class Parameter
    {
        public string Name { get; set; }

        public string Prompt { get; set; }

        public object Value { get; set; }

        public string Type { get; set; }
    }

    public class User
    {
        public string Name { get; set; }

        public string FriendlyName { get; set; }
    }

    public class Annotation
    {
        public string ID { get; set; }

        public string CommentValue { get; set; }

        /// <summary>
        /// The elements of the annotated cell, one per cube dimension.
        /// </summary>
        public NameResult[] DimensionalContext { get; set; }
    }

    public class DrillthroughScript
    {
        public string Name { get; set; }

        public string Type { get; set; }
    }

    /// <summary>
    /// A folder or document of the server's Applications tree.
    /// </summary>
    public class Content
    {
        public string ID { get; set; }

        public string Name { get; set; }

        [JsonProperty("@odata.type")]
        public string Type { get; set; }

        public List<Content> Contents { get; set; } = new List<Content>();
    }
}
