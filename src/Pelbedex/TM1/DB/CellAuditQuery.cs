/*
 * Supports cell auditing of planning formulas. It recognises cube-read and DefineCalc formulas by
 * their leading text and turns a DefineCalc call's evaluated arguments into a checked
 * DefineCalcAudit. It also resolves which cube and which registered definition an audit refers to.
 * AnalyseDefineCalc parses the member name through DefineCalcRegistry.ParseMun; FindRegistered and
 * MatchesMember then compare the resulting definition with registry entries or with the audited
 * member.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelbedex.TM1.API;

namespace Pelbedex.TM1.DB
{
    /// <summary>
    /// Analyses DB() and DefineCalc() formulas for cell auditing.
    /// </summary>
    public static partial class CellAuditQuery
    {
        /// <summary>
        /// Compared as case-insensitive prefixes of the whole formula text, so =dbrw( matches, but
        /// a formula with a space before the equals sign does not.
        /// </summary>
        private static readonly string[] DBFormulaIdentifiers = new[] { "=DB(", "=D(", "=DBRW(", "=DBR(" };

        public const string Wildcard = "*";

        /// <summary>
        /// Result of analyzing a DefineCalc formula parameters.
        /// </summary>
        public class DefineCalcAudit
        {
            public string Datasource { get; set; }
            public string ServerName { get; set; }
            public string CalcMun { get; set; }
            public string Expression { get; set; }
            public DefineCalcEntry Definition { get; set; }
            public string Error { get; set; }
            public string SourceAddress { get; set; }

            /// <summary>
            /// Error is set only when a check fails, and Definition is kept only after all checks
            /// pass, so a valid audit always carries a Definition.
            /// </summary>
            public bool IsValid => Error == null;
        }

        /// <summary>
        /// Checks if a formula is a DB() style formula.
        /// </summary>
        public static bool IsDBFormula(string formula)
        {
            return !string.IsNullOrEmpty(formula)
                && DBFormulaIdentifiers.Any(id => formula.StartsWith(id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Checks if a formula is a DefineCalc formula.
        /// </summary>
        public static bool IsDefineCalcFormula(string formula)
        {
            return !string.IsNullOrEmpty(formula)
                && formula.StartsWith("=DefineCalc(", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Analyzes DefineCalc parameters to determine its type and validity.
        /// </summary>
        public static DefineCalcAudit AnalyseDefineCalc(IList<string> evaluatedParameters)
        {
            var result = new DefineCalcAudit();
            var param = evaluatedParameters ?? new List<string>();
            int count = param.Count;

            // Fields are filled before validation so a failed audit still shows what was passed; a
            // missing, empty or * datasource or server becomes the wildcard.
            result.Datasource = ParseOptional(count > 0 ? param[0] : null, Wildcard);
            result.ServerName = ParseOptional(count > 1 ? param[1] : null, Wildcard);
            result.CalcMun = count > 2 ? param[2] : null;
            result.Expression = count > 3 ? param[3] : null;

            // Checks run in order and stop at the first failure: three parameters give the error
            // Found 3, with CalcMun still recorded.
            if (count < 4)
            {
                result.Error = $"Define Calc requires at least 4 parameters. Found {count}.";
                return result;
            }

            if (string.IsNullOrEmpty(result.CalcMun))
            {
                result.Error = "CalcMUN is empty.";
                return result;
            }

            if (string.IsNullOrEmpty(result.Expression))
            {
                result.Error = "Expression is empty.";
                return result;
            }

            // Parse the MUN to extract dimension/hierarchy/member
            result.Definition = DefineCalcRegistry.ParseMun(result.CalcMun);
            if (result.Definition == null)
            {
                result.Error = $"Invalid CalcMUN format: {result.CalcMun}. Expected [Dim].[Hier].[Member] or [Dim].[Member].";
                return result;
            }

            // ParseMun returns a new entry holding only the parsed names, so the remaining
            // arguments are copied onto it here.
            result.Definition.Datasource = result.Datasource;
            result.Definition.ServerName = result.ServerName;
            result.Definition.CalcMun = result.CalcMun;
            result.Definition.Expression = result.Expression;

            return result;
        }

        /// <summary>
        /// Resolves the target cube name from cube list given datasource and dimension.
        /// </summary>
        public static string ResolveCube(IEnumerable<Cube> cubes, string datasource, string dimension)
        {
            if (cubes == null) return null;

            // A lazy query, enumerated only in the auto-detect branch below.
            var cubesWithDimension = cubes.Where(c =>
                c.Dimensions != null &&
                c.Dimensions.Any(d => string.Equals(d.Name, dimension, StringComparison.OrdinalIgnoreCase)));

            // Priority 1: Exact match when datasource is specified and not wildcard
            if (!string.IsNullOrEmpty(datasource) && datasource != Wildcard)
            {
                // An explicit datasource is matched by name against all cubes, whether or not they
                // hold the dimension. It gives null when no cube has that name and does not fall
                // back to auto-detection.
                var exact = cubes.FirstOrDefault(c =>
                    string.Equals(c.Name, datasource, StringComparison.OrdinalIgnoreCase));
                return exact?.Name;
            }

            // Auto-detect: cubes holding the dimension, those without the $ prefix first
            var ordered = cubesWithDimension
                .OrderBy(c => c.Name.StartsWith("$") ? 1 : 0)
                .ToList();

            // OrderBy is stable, so cubes without the $ prefix keep their input order ahead of $
            // cubes: $Ctrl and Sales, both holding Branch, resolve to Sales.
            return ordered.Count > 0 ? ordered[0].Name : null;
        }

        /// <summary>
        /// Finds a registered DefineCalcEntry that matches the given parameters.
        /// </summary>
        public static DefineCalcEntry FindRegistered(DefineCalcEntry definition)
        {
            if (definition == null) return null;

            // Matches on dimension, hierarchy and member name, ignoring case; datasource and
            // server are not compared.
            return DefineCalcRegistry.GetAllDefinitions().FirstOrDefault(d =>
                string.Equals(d.Dimension, definition.Dimension, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(d.Hierarchy, definition.Hierarchy, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(d.MemberName, definition.MemberName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Checks if audit definition matches the current audit dimension/member.
        /// </summary>
        public static bool MatchesMember(DefineCalcAudit audit, string dimension, string memberName)
        {
            if (audit == null || !audit.IsValid)
                return false;

            // Hierarchy is not compared; member names are compared after both pass through
            // Helper.ToLowerAndRemoveSpaces.
            return string.Equals(audit.Definition.Dimension, dimension, StringComparison.OrdinalIgnoreCase)
                && Helper.ToLowerAndRemoveSpaces(audit.Definition.MemberName) == Helper.ToLowerAndRemoveSpaces(memberName);
        }

        private static string ParseOptional(string value, string defaultValue)
        {
            return string.IsNullOrEmpty(value) || value == Wildcard ? defaultValue : value;
        }
    }
}
