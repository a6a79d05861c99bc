/*
 * Filters an element list against another list, keeping or dropping names by case-insensitive
 * ordinal match while preserving the order and duplicates of the current list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    public static class SubsetDelta
    {
        public static List<string> KeepOnly(IEnumerable<string> current, IEnumerable<string> keep)
        {
            var keepSet = new HashSet<string>(keep, StringComparer.OrdinalIgnoreCase);
            return current.Where(e => keepSet.Contains(e)).ToList();
        }

        public static List<string> Remove(IEnumerable<string> current, IEnumerable<string> remove)
        {
            var removeSet = new HashSet<string>(remove, StringComparer.OrdinalIgnoreCase);
            return current.Where(e => !removeSet.Contains(e)).ToList();
        }
    }
}
