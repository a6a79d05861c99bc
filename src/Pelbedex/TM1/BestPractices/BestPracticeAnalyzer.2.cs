/*
 * Scans spreadsheet formula cells for DB* usage patterns and reports each finding as an Anomaly
 * tagged with a rule label. AnalyzeAnomalies first runs per-cell checks on each formula with
 * string literals stripped. It then groups SUBNM and DBRA cells by normalized argument keys to
 * find duplicates. Next it builds an index of cell references to flag SUBNM cells that no other
 * formula points at, and sorts the result by each anomaly's earliest row, then column. Analyze
 * flattens that list into rule-to-cells lists, and GroupAnomalies bundles anomalies into per-rule
 * groups in a fixed order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Pelbedex.TM1.BestPractices
{
    /// <summary>One formula that references a DB* function.</summary>
    public sealed class FormulaCell
    {
        public string Sheet { get; set; }

        public string Address { get; set; }

        public string Formula { get; set; }

        public FormulaCell() { }

        public FormulaCell(string sheet, string address, string formula)
        {
            Sheet = sheet;
            Address = address;
            Formula = formula;
        }
    }

    /// <summary>One rule violation pinned on the cells it applies to.</summary>
    public sealed class Anomaly
    {
        public string Rule { get; set; }

        /// <summary>
        /// Starts as an empty list so consumers can iterate without a null check; in
        /// AnalyzeAnomalies the duplicate rules put several cells here and every other rule puts
        /// exactly one.
        /// </summary>
        public List<FormulaCell> Cells { get; set; } = new List<FormulaCell>();
    }

    /// <summary>All violations of a rule, shown as one collapsible panel.</summary>
    public sealed class AnomalyGroup
    {
        public string Rule { get; set; }

        public List<Anomaly> Anomalies { get; set; } = new List<Anomaly>();
    }

    /// Flags the patterns to avoid when writing TM1 formulas.
    public static class BestPracticeAnalyzer
    {
        /// <summary>
        /// These labels are both the keys of Analyze's dictionary and the values compared against
        /// RuleOrder in GroupAnomalies, so changing a string changes both.
        /// </summary>
        public const string LabelMultipleDb = "Multiple DBRW, DBHW, DBR, DBH in a cell";
        public const string LabelConditional = "Conditional formulas with DB* formulas";
        public const string LabelArithmetic = "Arithmetic operations with DB* formulas";
        public const string LabelDbrInsteadOfDbrw = "DBR used instead of DBRW";
        public const string LabelDuplicateSubnm = "Duplicate SUBNM (same dimension + subset)";
        public const string LabelDuplicateDbra = "Duplicate DBRA (same arguments)";
        public const string LabelOrphanSubnm = "Orphan SUBNM (not referenced by any other formula)";

        // Every DB* function together: DBRW, DBHW, DBR, DBH (and the rest of the family).
        private static readonly Regex AnyDbFunctionRegex = new Regex(@"(?<![A-Za-z0-9_])DB[A-Z0-9]*\s*\(",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The lookbehind stops names that merely end in one of these words, such as MYIF(, from
        /// counting; whitespace before the parenthesis is allowed.
        /// </summary>
        private static readonly Regex ConditionalRegex = new Regex(
            @"(?<![A-Za-z0-9_])(IF|IFERROR|IFNA|SWITCH|CHOOSE)\s*\(",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Any single +, -, * or / anywhere in the literal-free text counts, so a unary minus such
        /// as -DBRW(...) is reported as well.
        /// </summary>
        private static readonly Regex ArithmeticRegex = new Regex(
            @"[*/+\-]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Requires '(' after DBR and optional whitespace, so DBRW( and DBRA( do not match.
        /// </summary>
        private static readonly Regex DbrRegex = new Regex(
            @"(?<![A-Za-z0-9_])DBR\s*\(",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Unlike the DB* patterns, no whitespace is allowed before the parenthesis, and this one
        /// is applied to the raw formula with string literals still in place.
        /// </summary>
        private static readonly Regex SubnmRegex = new Regex(
            @"(?<![A-Za-z0-9_])SUBNM\(",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex DbraRegex = new Regex(
            @"(?<![A-Za-z0-9_])DBRA\(",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Matches A1-style references with an optional sheet prefix. The quoted sheet form is
        /// captured with its quotes, which are removed before keying, so 'My Sheet'!A1 matches
        /// the bare sheet name.
        /// </summary>
        private static readonly Regex DbBangRegex = new Regex(
            @"(?:(?<qsheet>'[^']*'|[A-Za-z0-9_.]+)!)?" +
            @"(?<col>\$?[A-Z]{1,3})(?<row>\$?[0-9]{1,7})",
            RegexOptions.Compiled);

        /// <summary>
        /// Removing double-quoted text keeps quoted element names such as "DBR(x)" or
        /// "Actual-Budget" from triggering the pattern checks.
        /// </summary>
        private static readonly Regex RemoveStringLiterals = new Regex(
            @"""[^""]*""",
            RegexOptions.Compiled);

        // Order in which rule groups are shown.
        private static readonly string[] RuleOrder = new[]
        {
            LabelDuplicateSubnm,
            LabelDuplicateDbra,
            LabelOrphanSubnm,
            LabelDbrInsteadOfDbrw,
            LabelMultipleDb,
            LabelConditional,
            LabelArithmetic
        };

        /// Checks every supplied formula cell. Each cell is returned under each rule it
        /// breaks (a cell can break several rules).
        public static Dictionary<string, List<FormulaCell>> Analyze(IReadOnlyList<FormulaCell> cells)
        {
            // Keys exist only for rules that fired; a cell in a duplicate group is added once for
            // each group it belongs to.
            var result = new Dictionary<string, List<FormulaCell>>();

            foreach (var anomaly in AnalyzeAnomalies(cells))
            {
                foreach (var c in anomaly.Cells)
                {
                    Add(result, anomaly.Rule, c);
                }
            }

            return result;
        }

        /// <summary>
        /// Analyze all provided DB* formula cells and return one anomaly per offending cell/rule.
        /// </summary>
        public static List<Anomaly> AnalyzeAnomalies(IReadOnlyList<FormulaCell> cells)
        {
            var anomalies = new List<Anomaly>();
            if (cells == null || cells.Count == 0)
            {
                return anomalies;
            }

            // Rules that can be detected independently of global context.
            foreach (var c in cells)
            {
                // Null cells and empty formulas are skipped by this rule set and by the duplicate
                // and orphan passes below.
                if (c == null || string.IsNullOrEmpty(c.Formula))
                {
                    continue;
                }

                var text = RemoveStringLiterals.Replace(c.Formula, string.Empty);
                // Counts every DB*( call: =DBRW(...)+DBRW(...) gives 2, so it is reported as
                // multiple and also as arithmetic.
                var dbCount = AnyDbFunctionRegex.Matches(text).Count;
                if (dbCount > 1)
                {
                    anomalies.Add(make(LabelMultipleDb, c));
                }

                // Conditional and arithmetic use only matter when a DB* call is present; the DBR
                // check needs no such guard because DBR( is itself a DB* call.
                if (dbCount > 0 && ConditionalRegex.IsMatch(text))
                {
                    anomalies.Add(make(LabelConditional, c));
                }

                if (dbCount > 0 && ArithmeticRegex.IsMatch(text))
                {
                    anomalies.Add(make(LabelArithmetic, c));
                }

                if (DbrRegex.IsMatch(text))
                {
                    anomalies.Add(make(LabelDbrInsteadOfDbrw, c));
                }
            }

            // Duplicate SUBNM/DBRA are detected by key match after trimming quotes and lowercasing.
            var subnmCells = cells
                .Where(c => c != null && !string.IsNullOrEmpty(c.Formula) && SubnmRegex.IsMatch(c.Formula))
                .ToList();

            // SUBNM calls with fewer than two arguments get a null key and are never reported as
            // duplicates; each remaining group of two or more becomes a single anomaly listing all
            // its cells.
            var dupSubnmGroups = subnmCells
                .GroupBy(c => ArgumentKeySubnm(c.Formula))
                .Where(g => g.Key != null && g.Count() > 1)
                .ToList();

            foreach (var group in dupSubnmGroups)
            {
                anomalies.Add(new Anomaly
                {
                    Rule = LabelDuplicateSubnm,
                    Cells = group.ToList()
                });
            }

            // The DBRA key includes every argument, so two calls that differ only in a later
            // argument are not duplicates.
            var dupDbraGroups = cells
                .Where(c => c != null && !string.IsNullOrEmpty(c.Formula) && DbraRegex.IsMatch(c.Formula))
                .ToList()
                .GroupBy(c => ArgumentKeyDbra(c.Formula))
                .Where(g => g.Key != null && g.Count() > 1)
                .ToList();

            foreach (var group in dupDbraGroups)
            {
                anomalies.Add(new Anomaly
                {
                    Rule = LabelDuplicateDbra,
                    Cells = group.ToList()
                });
            }

            // Orphan SUBNM needs sheet-wide references, build a reference index by (sheet, cell).
            var referencedIndex = BuildOrphanSubnmSet(cells);
            // A SUBNM cell is orphaned when no other cell's formula refers to its own sheet and
            // address, compared case-insensitively on the sheet and ignoring $.
            foreach (var c in subnmCells)
            {
                var targetKey = NormalizeCellRef(c.Sheet, c.Address);
                if (!referencedIndex.Contains(targetKey))
                {
                    anomalies.Add(make(LabelOrphanSubnm, c));
                }
            }

            // Sorted by each anomaly's earliest cell position, ignoring the sheet; OrderBy is
            // stable, so ties keep the order in which the rules were added above.
            return anomalies.OrderBy(DefaultCellOrderValue).ToList();
        }

        /// <summary>
        /// Groups anomalies by rule and preserves a predictable UI grouping order.
        /// </summary>
        public static List<AnomalyGroup> GroupAnomalies(IReadOnlyList<Anomaly> anomalies)
        {
            var groups = new List<AnomalyGroup>();
            if (anomalies == null || anomalies.Count == 0)
            {
                return groups;
            }

            // Each group keeps its anomalies in input order; null anomalies and anomalies without
            // a rule are dropped.
            var byRule = new Dictionary<string, AnomalyGroup>();
            foreach (var a in anomalies)
            {
                if (a == null || a.Rule == null)
                {
                    continue;
                }

                AnomalyGroup group;
                if (!byRule.TryGetValue(a.Rule, out group))
                {
                    group = new AnomalyGroup { Rule = a.Rule };
                    byRule[a.Rule] = group;
                }

                group.Anomalies.Add(a);
            }

            // Known rules first, in a fixed order.
            foreach (var rule in RuleOrder)
            {
                AnomalyGroup group;
                if (byRule.TryGetValue(rule, out group))
                {
                    groups.Add(group);
                    // Removing matched rules leaves byRule holding only labels outside RuleOrder
                    // for the next pass.
                    byRule.Remove(rule);
                }
            }

            // Keep any other rules at the end in order of first appearance.
            foreach (var anomaly in anomalies)
            {
                AnomalyGroup group;
                // Walking the input again, rather than the dictionary, orders the remaining groups
                // by their first anomaly; the removal makes each group appear only once.
                if (anomaly != null && anomaly.Rule != null && byRule.TryGetValue(anomaly.Rule, out group))
                {
                    groups.Add(group);
                    byRule.Remove(anomaly.Rule);
                }
            }

            return groups;
        }

        private static Anomaly make(string rule, FormulaCell c)
        {
            return new Anomaly { Rule = rule, Cells = new List<FormulaCell> { c } };
        }

        /// <summary>
        /// Returns the smallest position key among the anomaly's cells. For example, B3 parses to
        /// row 3, col 2, giving 3*100000+2 = 300002, so rows dominate and columns break ties. An
        /// unparseable address sorts just before an anomaly with no cells, which keeps
        /// long.MaxValue.
        /// </summary>
        private static long DefaultCellOrderValue(Anomaly anomaly)
        {
            long first = long.MaxValue;
            foreach (var c in anomaly.Cells)
            {
                int row, col;
                ParseCell(c.Address, out row, out col);
                var key = (row == 0 && col == 0) ? long.MaxValue - 1 : row * 100_000L + col;
                if (key < first)
                {
                    first = key;
                }
            }
            return first;
        }

        /// Parses an Excel address into (row, col). Returns 0,0 if it can't parse.
        private static void ParseCell(string address, out int row, out int col)
        {
            // Example: "$AB$12" becomes "AB12"; the letters give col 1*26+2 = 28 and the remainder
            // gives row 12. The remainder must be all digits, or row stays 0.
            row = 0;
            col = 0;
            if (string.IsNullOrEmpty(address)) return;
            var clean = address.Replace("$", "");
            var i = 0;
            for (; i < clean.Length && char.IsLetter(clean[i]); i++)
            {
                col = col * 26 + (char.ToUpperInvariant(clean[i]) - 'A' + 1);
            }
            int.TryParse(clean.Substring(i), out row);
        }

        /// Takes the text between the first '(' and the last ')' and splits it on top-level commas.
        public static List<string> SplitArgs(string formula)
        {
            var parts = new List<string>();
            if (string.IsNullOrEmpty(formula)) return parts;

            // Only the outermost span counts: for =IF(SUBNM(...),1,0) the arguments returned are
            // those of IF, not SUBNM.
            var open = formula.IndexOf('(');
            var close = formula.LastIndexOf(')');
            if (open < 0 || close <= open) return parts;

            var inner = formula.Substring(open + 1, close - open - 1);

            // depth tracks nested parentheses so commas inside inner calls don't split, and quotes
            // toggle inQuote so commas and parentheses in literals are ignored. For example,
            // "Region","All",MID(A1,1,2) splits into three parts.
            var depth = 0;
            var inQuote = false;
            var current = 0;
            for (var i = 0; i < inner.Length; i++)
            {
                var ch = inner[i];
                if (ch == '"') { inQuote = !inQuote; continue; }
                if (inQuote) continue;
                if (ch == '(') depth++;
                else if (ch == ')') depth--;
                else if (ch == ',' && depth == 0)
                {
                    parts.Add(inner.Substring(current, i - current));
                    current = i + 1;
                }
            }
            // The last argument is always added, so f() yields a single empty string rather than
            // an empty list.
            parts.Add(inner.Substring(current));
            return parts;
        }

        private static string Normalize(string s)
        {
            if (s == null) return string.Empty;
            // Example: ' "Region" ' becomes region, so differences in case, spacing or quoting do
            // not change a key.
            return s.Trim().Trim('"').Trim().ToLowerInvariant();
        }

        // SUBNM key uses only dimension + subset (ignoring cell reference).
        private static string ArgumentKeySubnm(string formula)
        {
            var args = SplitArgs(formula);
            if (args.Count < 2) return null;
            // Example: SUBNM("Region","All","A1") and SUBNM("region", "ALL", "B5") both key to
            // region|all and are grouped as duplicates.
            return Normalize(args[0]) + "|" + Normalize(args[1]);
        }

        private static string ArgumentKeyDbra(string formula)
        {
            var args = SplitArgs(formula);
            if (args.Count < 2) return null;
            return string.Join("|", args.Select(Normalize));
        }

        private static HashSet<string> BuildOrphanSubnmSet(IReadOnlyList<FormulaCell> cells)
        {
            // Index every cell reference found in a formula by the cells whose formulas hold it.
            // A cell counts as referenced when some other cell points at it.
            var referencedBy = new Dictionary<string, HashSet<string>>();
            // For each formula, every A1-style match in the literal-free text maps a target key to
            // the set of source cells that mention it.
            foreach (var cell in cells)
            {
                if (cell == null || string.IsNullOrEmpty(cell.Formula))
                {
                    continue;
                }

                var text = RemoveStringLiterals.Replace(cell.Formula, string.Empty);
                var sourceKey = NormalizeCellRef(cell.Sheet, cell.Address);

                foreach (Match m in DbBangRegex.Matches(text))
                {
                    // An unquoted prefix is used as written, a quoted one loses its quotes, and no
                    // prefix means the referring cell's own sheet.
                    var sheet = m.Groups["qsheet"].Success ? m.Groups["qsheet"].Value.Trim('\'') : cell.Sheet;
                    // Dollar signs stay in the captured parts and are dropped by NormalizeCellRef;
                    // the pattern is case-sensitive, so a lowercase reference such as a1 is not
                    // indexed.
                    var address = m.Groups["col"].Value + m.Groups["row"].Value;
                    var key = NormalizeCellRef(sheet, address);
                    HashSet<string> set;
                    if (!referencedBy.TryGetValue(key, out set))
                    {
                        set = new HashSet<string>();
                        referencedBy[key] = set;
                    }
                    set.Add(sourceKey);
                }
            }

            var referencedAny = new HashSet<string>();
            foreach (var pair in referencedBy)
            {
                // A target counts only if some source other than itself holds it, so a cell that
                // mentions only its own address stays unreferenced.
                if (pair.Value.Any(v => v != pair.Key))
                {
                    referencedAny.Add(pair.Key);
                }
            }

            return referencedAny;
        }

        private static string NormalizeCellRef(string sheet, string address)
        {
            // Example: ("Sheet1", "$a$1") gives sheet1|A1; a null sheet or address becomes empty.
            return (sheet ?? string.Empty).ToLowerInvariant() + "|" +
                   (address ?? string.Empty).Replace("$", string.Empty).ToUpperInvariant();
        }

        private static void Add(Dictionary<string, List<FormulaCell>> result, string rule, FormulaCell cell)
        {
            List<FormulaCell> list;
            if (!result.TryGetValue(rule, out list))
            {
                list = new List<FormulaCell>();
                result[rule] = list;
            }
            list.Add(cell);
        }
    }
}
