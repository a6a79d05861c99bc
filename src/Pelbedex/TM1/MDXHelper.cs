/*
 * Makes MDX text readable for display: blank runs squeezed, each clause on its own line.
 */
using System.Text.RegularExpressions;

namespace Pelbedex.TM1
{
    public static class MDXHelper
    {
        public static string CleanupMDX(string mdx)
        {
            string text = Regex.Replace(mdx ?? "", @"\s+", " ").Trim();
            return Regex.Replace(text, @"\s*\b(WITH|SELECT|FROM|WHERE)\b", "\r\n$1", RegexOptions.IgnoreCase).Trim();
        }
    }
}
