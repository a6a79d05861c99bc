/*
 * Holds the settings of one dynamic report row, taken from a worksheet cell, and turns them into a
 * set expression for the row's members. The constructor only stores these settings.
 * BuildExpression then picks one source in a fixed priority: a named subset, an explicit element
 * list, caller-supplied MDX, and otherwise all members of the hierarchy. It caches the result in
 * Expression. Parent and Members are not set by the constructor and must be assigned separately.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Pelbedex.TM1.ActiveFormV2
{
    public class TM1RptRow
    {
        //Members
        private ActiveForm parent;
        private List<Pelbedex.TM1.API.Member> members;
        private ExcelCell cell;
        private String cube;
        private String dimension;
        private String hierarchy;
        private String subset;
        private List<String> subElements;
        private String alias;
        private Boolean expandAbove;
        private String mdx;
        private int indent;
        private Boolean drill;
        private String value;
        private String expression;

        //Accessors
        public ActiveForm Parent { get { return parent; } set { parent = value; } }
        public List<Pelbedex.TM1.API.Member> Members { get { return members; } set { members = value; } }
        public ExcelCell Cell { get { return cell; } set { cell = value; } }
        public String Cube { get { return cube; } set { cube = value; } }
        public String Dimension { get { return dimension; } set { dimension = value; } }
        public String Hierarchy { get { return hierarchy; } set { hierarchy = value; } }
        public String Subset { get { return subset; } set { subset = value; } }
        public List<String> SubElements { get { return subElements; } set { subElements = value; } }
        public String Alias { get { return alias; } set { alias = value; } }
        public Boolean ExpandAbove { get { return expandAbove; } set { expandAbove = value; } }
        public String MDX { get { return mdx; } set { mdx = value; } }
        public int Indent { get { return indent; } set { indent = value; } }
        public Boolean Drill { get { return drill; } set { drill = value; } }
        public String Value { get { return value; } set { this.value = value; } }
        public String Expression { get { return expression; } set { expression = value; } }
        public IMember RowMember { get; set; }

        public String HierarchyExpression
        {
            get
            {
                // Both names are escaped before formatting, and the whole result is lower-cased,
                // so it compares equal whatever the case used in the cell. For example, dimension
                // and hierarchy "Region", which need no escaping, give "[region].[region]".
                return String.Format("[{0}].[{1}]", MemberHelper.EscapeMDXName(this.Dimension), MemberHelper.EscapeMDXName(this.Hierarchy)).ToLowerInvariant();
            }
        }

        public TM1RptRow(ExcelCell cell, string cube, string dimension, string hierarchy, string subset, List<string> subElements, string alias, bool expandAbove, string mdx, int indent, bool drill)
        {
            Cell = cell;
            Cube = cube;
            Dimension = dimension;
            Hierarchy = hierarchy;
            Subset = subset;
            SubElements = subElements;
            Alias = alias;
            ExpandAbove = expandAbove;
            MDX = mdx;
            Indent = indent;
            Drill = drill;
        }

        public void BuildExpression()
        {
            // Once Expression is set, later changes to Subset, SubElements or MDX have no effect
            // until Expression is cleared.
            if (!string.IsNullOrEmpty(Expression)) return;

            StringBuilder expression = new StringBuilder();
            if (!string.IsNullOrEmpty(Subset))
            {
                // In AppendFormat, doubled braces become single ones. So dimension and hierarchy
                // "Region" with subset "Europe" give {TM1SubsetAll([Region].[Region], "Europe")}.
                // These names are inserted unescaped.
                expression.AppendFormat("{{TM1SubsetAll([{0}].[{1}], \"{2}\")}}", Dimension, Hierarchy, Subset);
            }
            else if (SubElements != null && SubElements.Count > 0)
            {
                expression.Append("{{");
                foreach (string member in SubElements)
                {
                    // Each element is written with a trailing comma; the comma after the last one
                    // is then removed. For elements A and B this gives "[D].[H].[A],[D].[H].[B]"
                    // inside the surrounding braces.
                    expression.AppendFormat("[{0}].[{1}].[{2}],", Dimension, Hierarchy, member);
                }
                    //Remove the last comma ","
                    expression.Remove(expression.Length - 1, 1);
                expression.Append("}}");
            }
            else if (!string.IsNullOrEmpty(MDX))
            {
                expression.Append(MDX);
            }
            else
            {
                expression.AppendFormat("{{TM1SubsetAll([{0}].[{1}])}}", Dimension, Hierarchy);
            }

            Expression = expression.ToString();
        }
    }
}
