/*
 * Whether a title member holds a tuple member: the same element of the same dimension and
 * hierarchy (TM1 names ignore case).
 */
using System;

namespace Pelbedex.TM1
{
    public static class MemberContains
    {
        public static bool Contains(this Member title, IMember member)
        {
            return string.Equals(title.Dimension, member.Dimension, StringComparison.OrdinalIgnoreCase)
                && string.Equals(title.Hierarchy, member.Hierarchy, StringComparison.OrdinalIgnoreCase)
                && string.Equals(title.Element, member.Element, StringComparison.OrdinalIgnoreCase);
        }
    }
}
