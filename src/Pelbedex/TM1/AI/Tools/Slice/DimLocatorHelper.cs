using System.Text.RegularExpressions;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    /// <summary>Reads the formulas that tie a form's data cells to their dimension header.</summary>
    internal static class DimLocatorHelper
    {
        /// <summary>A dim locator is a formula that only points at another cell: =D5, =$D$5.</summary>
        public static bool IsDimLocator(string formula)
        {
            return formula != null && Regex.IsMatch(formula.Trim(), @"^=\$?[A-Za-z]{1,3}\$?\d+$");
        }

        /// <summary>The dimension and hierarchy of an axis formula's "server:dimension[:hierarchy]" argument; hier is null without a third part.</summary>
        public static bool TryExtractDimAndHierarchy(string formula, out string dim, out string hier)
        {
            var args = AfFormula.SplitRptArgs(formula);
            string[] parts = args.Count < 2 ? new string[0] : args[1].Trim().Trim('"').Split(':');
            dim = parts.Length >= 2 ? parts[1] : null;
            hier = parts.Length >= 3 ? parts[2] : null;
            return !string.IsNullOrEmpty(dim);
        }
    }
}
