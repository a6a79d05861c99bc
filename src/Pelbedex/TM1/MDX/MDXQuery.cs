/*
 * A query on one cube: its axes in order (columns first) as MDX sets of tuples, or an axis's own
 * hierarchy expression; a zero-suppressed axis is NON EMPTY.
 */
using System.Collections.Generic;
using System.Linq;

namespace Pelbedex.TM1.MDX
{
    public class MDXQuery
    {
        private readonly string cube;
        private readonly List<Axis> axes = new List<Axis>();

        public MDXQuery(string cube)
        {
            this.cube = cube;
        }

        public void AddAxis(Axis axis)
        {
            axes.Add(axis);
        }

        public string ToMDX()
        {
            var parts = axes.Select((axis, i) => (axis.ZeroSuppression ? "NON EMPTY " : "")
                + (string.IsNullOrEmpty(axis.HierarchyExpression)
                    ? "{" + string.Join(", ", axis.Tuples.Select(t => "(" + string.Join(", ", t.Members.Select(m => m.MemberToString())) + ")")) + "}"
                    : axis.HierarchyExpression)
                + " ON " + i);
            return "SELECT " + string.Join(", ", parts) + " FROM [" + MemberHelper.EscapeMDXName(cube) + "]";
        }
    }
}
