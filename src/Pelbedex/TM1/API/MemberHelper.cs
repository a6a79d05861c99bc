/*
 * Name escaping for MDX and for TM1 REST paths, and splitting of bracketed MDX names. It lives in
 * Pelbedex.TM1, where its callers find it; a second copy in Pelbedex.TM1.API would make the name
 * ambiguous in files that import both namespaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Pelbedex.TM1
{
    public static class MemberHelper
    {
        /// <summary>
        /// Doubles "]" so the name can stand inside [ ] in MDX.
        /// </summary>
        public static string EscapeMDXName(string name)
        {
            return name?.Replace("]", "]]");
        }

        /// <summary>
        /// Doubles "'" for an OData key literal and percent-escapes the result for a URL.
        /// </summary>
        public static string EscapeURLName(string name)
        {
            return name == null ? null : Uri.EscapeDataString(name.Replace("'", "''"));
        }

        public static string RemoveWhiteSpace(string text)
        {
            return text == null ? null : new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());
        }

        /// <summary>
        /// "[a].[b]]c].[d]" gives a, b]c, d.
        /// </summary>
        internal static string[] SplitMDXName(string name)
        {
            var parts = new List<string>();
            var part = new StringBuilder();
            bool inside = false;
            for (int i = 0; i < (name ?? "").Length; i++)
            {
                char c = name[i];
                if (!inside && c == '[') inside = true;
                else if (inside && c == ']' && i + 1 < name.Length && name[i + 1] == ']') part.Append(name[++i]);
                else if (inside && c == ']') { inside = false; parts.Add(part.ToString()); part.Clear(); }
                else if (inside) part.Append(c);
            }
            return parts.ToArray();
        }
    }
}
