/*
 * A query on one cube: its axes in order (columns first) as MDX sets of tuples, or an axis's own
 * hierarchy expression; a zero-suppressed axis is NON EMPTY; the where members make the WHERE
 * tuple; IgnoreBadTuples marks each axis TM1IGNORE_BADTUPLES.
 */
using System.Collections.Generic;
using System.Linq;

namespace Pelbedex.TM1.MDX
{
    public class MDXQuery
    {
        private readonly string cube;
        private readonly List<Axis> axes = new List<Axis>();
        private readonly List<Member> where = new List<Member>();

        public bool IgnoreBadTuples { get; set; }

        public MDXQuery(string cube)
        {
            this.cube = cube;
        }

        public void AddAxis(Axis axis)
        {
            axes.Add(axis);
        }

        public void AddMembersToWhere(IEnumerable<Member> members)
        {
            where.AddRange(members);
        }

        public string ToMDX()
        {
            var parts = axes.Select((axis, i) => (axis.ZeroSuppression ? "NON EMPTY " : "") + (IgnoreBadTuples ? "TM1IGNORE_BADTUPLES " : "")
                + (string.IsNullOrEmpty(axis.HierarchyExpression)
                    ? "{" + string.Join(", ", axis.Tuples.Select(t => "(" + string.Join(", ", t.Members.Select(m => m.MemberToString())) + ")")) + "}"
                    : axis.HierarchyExpression)
                + " ON " + i);
            return "SELECT " + string.Join(", ", parts) + " FROM [" + MemberHelper.EscapeMDXName(cube) + "]"
                + (where.Count > 0 ? " WHERE (" + string.Join(", ", where.Select(m => m.MemberToString())) + ")" : "");
        }
    }
}
