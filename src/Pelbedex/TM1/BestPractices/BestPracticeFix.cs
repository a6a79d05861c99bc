/*
 * Rewrites DBR calls in formula text with one compiled, case-insensitive regex replacement; null
 * or empty formulas come back unchanged.
 */
using System.Text.RegularExpressions;

namespace Pelbedex.TM1.BestPractices
{
    /// <summary>
    /// The single automatic fix in the BP check: a DBR used where a DBRW should be used is rewritten.
    /// </summary>
    public static class BestPracticeFix
    {
        /// <summary>
        /// Needs '(' right after DBR and optional spaces, so DBRW and DBRA never match, and \b
        /// rules out names that merely end in DBR.
        /// </summary>
        private static readonly Regex DbrFunction = new Regex(@"\bDBR(\s*\()", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>Rewrites each DBR call in the formula to DBRW.</summary>
        public static string SwitchDbrToDbrw(string formula)
        {
            if (string.IsNullOrEmpty(formula))
            {
                return formula;
            }

            return DbrFunction.Replace(formula, match => "DBRW" + match.Groups[1].Value);
        }
    }
}
