/*
 * Results of MDX queries: cellsets with their axes, tuples, members and cells, and set
 * expression results. An axis also lays its members out as the matrices that a report writes to
 * a sheet: names or alias values, indent levels and number formats that mark expanded and
 * collapsed consolidations.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelbedex.TM1.API
{
    public class Cellset
    {
        public Cube Cube { get; set; }

        public Axis[] Axes { get; set; }

        public Cell[] Cells { get; set; }
    }

    public class MDXResult
    {
        public string ID { get; set; }

        public Cell[] Cells { get; set; }
    }

    public class MDXSetExpressionResult
    {
        public int Cardinality { get; set; }

        public Tuple[] Tuples { get; set; }
    }

    public class Cell
    {
        public int Ordinal { get; set; }

        public object Value { get; set; }

        public string FormattedValue { get; set; }

        public bool Annotated { get; set; }

        public bool HasDrillthrough { get; set; }

        public bool HasPicklist { get; set; }

        public bool PicklistExistsFromUpdateable { get; set; }

        public string[] PicklistValues { get; set; }

        /// <summary>
        /// Path of the cell's drill-through scripts, set by the client from the cellset ID and
        /// the cell ordinal.
        /// </summary>
        public string DrillthroughScriptsLink { get; set; }
    }

    public class Tuple
    {
        public Member[] Members { get; set; }
    }

    public class LocalizedAttribute
    {
        public Dictionary<string, string> Attributes { get; set; }
    }

    public class Member
    {
        public string Name { get; set; }

        /// <summary>
        /// [dimension].[hierarchy].[element]
        /// </summary>
        public string UniqueName { get; set; }

        public Dictionary<string, string> Attributes { get; set; }

        public LocalizedAttribute[] LocalizedAttributes { get; set; }

        /// <summary>
        /// Null for a calculated member.
        /// </summary>
        public Element Element { get; set; }

        /// <summary>
        /// Set by Axis.DisplayInfoIndent.
        /// </summary>
        public int Indent { get; set; }

        public int Indent2 => Indent;

        /// <summary>
        /// Set by Axis.DisplayInfoExpanded.
        /// </summary>
        internal bool Expanded { get; set; }

        internal bool IsConsolidated => Element != null && Element.Type == "Consolidated";

        /// <summary>
        /// The bracketed parts of the unique name: dimension, hierarchy, element.
        /// </summary>
        public string[] SplitUniqueName()
        {
            return MemberHelper.SplitMDXName(UniqueName);
        }
    }

    public class Axis
    {
        public int Cardinality { get; set; }

        public Hierarchy[] Hierarchies { get; set; }

        public Tuple[] Tuples { get; set; }

        private int Width => Tuples == null || Tuples.Length == 0 ? 0 : Tuples[0].Members.Length;

        /// <summary>
        /// Indents each member by its depth below the highest level at its position on the axis.
        /// The expand-above flags (one per position) do not change the depth.
        /// </summary>
        public void DisplayInfoIndent(List<bool> expandAbove)
        {
            for (int j = 0; j < Width; j++)
            {
                int top = Tuples.Max(t => t.Members[j].Element == null ? 0 : t.Members[j].Element.Level);
                foreach (var tuple in Tuples)
                {
                    var member = tuple.Members[j];
                    member.Indent = member.Element == null ? 0 : top - member.Element.Level;
                }
            }
        }

        /// <summary>
        /// Marks a consolidated member as expanded when the tuple on its children's side (the next
        /// one, or the previous one where its position expands above) is indented deeper.
        /// </summary>
        public void DisplayInfoExpanded(List<bool> expandAbove)
        {
            for (int j = 0; j < Width; j++)
            {
                int step = expandAbove != null && j < expandAbove.Count && expandAbove[j] ? -1 : 1;
                for (int i = 0; i < Tuples.Length; i++)
                {
                    var member = Tuples[i].Members[j];
                    int k = i + step;
                    member.Expanded = member.IsConsolidated && k >= 0 && k < Tuples.Length && Tuples[k].Members[j].Indent > member.Indent;
                }
            }
        }

        /// <summary>
        /// Names (or the alias attribute given for the position) of every tuple after the first:
        /// one row per tuple for rows, one column per tuple for columns.
        /// </summary>
        public string[,] BuildElementsMatrix(List<string> aliases, bool isColumns)
        {
            int count = Math.Max(0, Tuples.Length - 1);
            var matrix = isColumns ? new string[Width, count] : new string[count, Width];
            for (int i = 0; i < count; i++)
            {
                for (int j = 0; j < Width; j++)
                {
                    var member = Tuples[i + 1].Members[j];
                    var alias = aliases != null && j < aliases.Count ? aliases[j] : null;
                    var text = !string.IsNullOrEmpty(alias) && member.Attributes != null && member.Attributes.TryGetValue(alias, out var value) ? value : member.Name;
                    if (isColumns) matrix[j, i] = text; else matrix[i, j] = text;
                }
            }
            return matrix;
        }

        /// <summary>
        /// Number formats of every tuple: on a position whose flag is set, an expanded
        /// consolidation shows "- " before its name and a collapsed one "+ ".
        /// </summary>
        public string[,] BuildExpandedMatrix(List<bool> flags, bool isColumns)
        {
            var matrix = isColumns ? new string[Width, Tuples.Length] : new string[Tuples.Length, Width];
            for (int i = 0; i < Tuples.Length; i++)
            {
                for (int j = 0; j < Width; j++)
                {
                    var format = NumberFormat(Tuples[i].Members[j], flags != null && j < flags.Count && flags[j]);
                    if (isColumns) matrix[j, i] = format; else matrix[i, j] = format;
                }
            }
            return matrix;
        }

        /// <summary>
        /// The members' display texts (name or alias) of the included positions, one row per tuple
        /// for rows and one column per tuple for columns.
        /// </summary>
        public string[,] BuildExpandedMatrix2(List<bool> includeDimension, bool isColumns, List<string> aliases)
        {
            var positions = Included(includeDimension);
            var matrix = isColumns ? new string[positions.Count, Tuples.Length] : new string[Tuples.Length, positions.Count];
            for (int i = 0; i < Tuples.Length; i++)
            {
                for (int p = 0; p < positions.Count; p++)
                {
                    var member = Tuples[i].Members[positions[p]];
                    var alias = aliases != null && positions[p] < aliases.Count ? aliases[positions[p]] : null;
                    var text = !string.IsNullOrEmpty(alias) && member.Attributes != null && member.Attributes.TryGetValue(alias, out var value) ? value : member.Name;
                    if (isColumns) matrix[p, i] = text; else matrix[i, p] = text;
                }
            }
            return matrix;
        }

        /// <summary>
        /// Indents of every tuple: one row per tuple, one column per member position.
        /// </summary>
        public int[,] BuildIndentMatrix()
        {
            var matrix = new int[Tuples.Length, Width];
            for (int i = 0; i < Tuples.Length; i++)
            {
                for (int j = 0; j < Width; j++)
                {
                    matrix[i, j] = Tuples[i].Members[j].Indent;
                }
            }
            return matrix;
        }

        /// <summary>
        /// Indents of the members at one position: one row per tuple, one column.
        /// </summary>
        public int[,] BuildIndentMatrix(int index)
        {
            var matrix = new int[Tuples.Length, 1];
            for (int i = 0; i < Tuples.Length; i++)
            {
                matrix[i, 0] = Tuples[i].Members[index].Indent;
            }
            return matrix;
        }

        /// <summary>
        /// Indents of the included positions: one row per tuple.
        /// </summary>
        public int[,] BuildIndentationMatrix2(List<bool> includeDimension, List<string> aliases)
        {
            var positions = Included(includeDimension);
            var matrix = new int[Tuples.Length, positions.Count];
            for (int i = 0; i < Tuples.Length; i++)
            {
                for (int p = 0; p < positions.Count; p++)
                {
                    matrix[i, p] = Tuples[i].Members[positions[p]].Indent;
                }
            }
            return matrix;
        }

        private List<int> Included(List<bool> includeDimension)
        {
            return Enumerable.Range(0, Width).Where(j => includeDimension == null || j >= includeDimension.Count || includeDimension[j]).ToList();
        }

        private static string NumberFormat(Member member, bool drill)
        {
            if (!drill || !member.IsConsolidated) return "General";
            return member.Expanded ? "\"- \"@" : "\"+ \"@";
        }
    }
}
