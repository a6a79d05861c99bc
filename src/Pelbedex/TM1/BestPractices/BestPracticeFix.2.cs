/*
 * Rewrites DBR calls in a formula string as DBRW calls, matching the name in any letter case; null
 * or empty input comes back unchanged.
 */
using System;
using System.Text.RegularExpressions;

namespace Pelbedex.TM1.BestPractices
{
    /// Turns DBR formulas into their DBRW equivalent.
    public static class BestPracticeFix
    {
        /// <summary>
        /// Same pattern as the analyzer's DBR check, but here it runs on the raw formula, string
        /// literals included.
        /// </summary>
        private static readonly Regex DbrRegex = new Regex(
            @"(?<![A-Za-z0-9_])DBR\s*\(",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static string SwitchDbrToDbrw(string formula)
        {
            if (string.IsNullOrEmpty(formula))
                return formula;

            return DbrRegex.Replace(formula, m => m.Groups[1].Value + "DBRW(");
        }
    }
}
