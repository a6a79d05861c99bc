/*
 * Scans formula cells for best-practice findings and returns them either as anomalies or as
 * rule-label buckets. AnalyzeAnomalies first makes a per-cell pass. It strips string literals and
 * counts DbFunctionAll matches to drive the multiple, conditional and arithmetic rules, and it
 * also tries DbrFunctionPattern and each custom rule. It then groups cells by SUBNM and DBRA
 * argument keys to find duplicates, and builds a cell-reference map to find unreferenced SUBNM
 * cells. Every built-in finding passes through AddBuiltin, where the CustomRuleSet can switch it
 * off or set its severity; Analyze flattens the result and GroupAnomalies orders it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Pelbedex.TM1.BestPractices
{
    /// <summary>
    /// Detects TM1 best-practice anti-patterns in worksheet formulas:
    ///
    ///  1. A cell that uses more than one DB* spreadsheet formula (DBRW/DBHW/DBR/DBH).
    ///  2. A DB* formula used inside a conditional.
    ///  3. A DB* formula used in an arithmetic operation.
    ///  4. A DBR used where a DBRW would normally be used.
    ///  5. Duplicate SUBNM formulas (same dimension + subset).
    ///  6. Duplicate DBRA formulas (same arguments).
    ///  7. Orphan SUBNM formulas, not referenced by any other formula.
    /// </summary>
    public static class BestPracticeAnalyzer
    {
        /// <summary>
        /// The labels double as dictionary keys in Analyze and as group keys in GroupAnomalies, so
        /// changing one text changes how findings match BestPracticeOrder.
        /// </summary>
        public const string LabelMultipleDb = "Multiple DBRW, DBHW, DBR, DBH in a cell";
        public const string LabelConditional = "Conditional formulas with DB* formulas";
        public const string LabelArithmetic = "Arithmetic operations with DB* formulas";
        public const string LabelDbrInsteadOfDbrw = "DBR used instead of DBRW";
        public const string LabelDuplicateSubnm = "Duplicate SUBNM (same dimension + subset)";
        public const string LabelDuplicateDbra = "Duplicate DBRA (same arguments)";
        public const string LabelOrphanSubnm = "Orphan SUBNM (not referenced by any other formula)";

        // Stable per-rule IDs, which enable or disable a built-in rule; the label is the display name.
        public const string IdMultipleDb = "multiple-db";
        public const string IdConditional = "db-in-conditional";
        public const string IdArithmetic = "arithmetic-with-db";
        public const string IdDbrInsteadOfDbrw = "dbr-instead-of-dbrw";
        public const string IdDuplicateSubnm = "duplicate-subnm";
        public const string IdDuplicateDbra = "duplicate-dbra";
        public const string IdOrphanSubnm = "orphan-subnm";

        // The ids under the names the reviewer's Fix button reads: pick a master, clear the cell, switch to DBRW.
        public const string RuleBestPracticesOnlyId = IdDuplicateSubnm;
        public const string RuleBestCalculationOrderId = IdDuplicateDbra;
        public const string RuleCreateNewVariableId = IdOrphanSubnm;
        public const string RuleBestApiCallsId = IdDbrInsteadOfDbrw;

        /// <summary>
        /// Case-insensitive on the id, so IsBuiltinRuleId("Multiple-DB") is true; AddBuiltin looks
        /// labels up here with the indexer, which throws for an unlisted id.
        /// </summary>
        private static readonly Dictionary<string, string> RuleLabelsById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { IdMultipleDb, LabelMultipleDb },
            { IdConditional, LabelConditional },
            { IdArithmetic, LabelArithmetic },
            { IdDbrInsteadOfDbrw, LabelDbrInsteadOfDbrw },
            { IdDuplicateSubnm, LabelDuplicateSubnm },
            { IdDuplicateDbra, LabelDuplicateDbra },
            { IdOrphanSubnm, LabelOrphanSubnm },
        };

        /// <summary>
        /// Built from Localization.Messages when the type loads; the first six ignore case, while
        /// the cell-reference and string-literal patterns match case-sensitively.
        /// </summary>
        private static readonly Regex DbFunctionAll = new Regex(Localization.Messages.Ie(), RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex ConditionalPattern = new Regex(Localization.Messages.IF(), RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex ArithmeticPattern = new Regex(Localization.Messages.If(), RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex DbrFunctionPattern = new Regex(Localization.Messages.IG(), RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex SubnmPattern = new Regex(Localization.Messages.Ig(), RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex DbraPattern = new Regex(Localization.Messages.IH(), RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex CellReferencePattern = new Regex(Localization.Messages.Ih(), RegexOptions.Compiled);
        private static readonly Regex StringLiteralPattern = new Regex(Localization.Messages.II(), RegexOptions.Compiled);

        /// <summary>
        /// Display order for GroupAnomalies, which differs from the detection order in
        /// AnalyzeAnomalies; it lists labels, not ids.
        /// </summary>
        private static readonly string[] BestPracticeOrder = new string[] { LabelDuplicateSubnm, LabelDuplicateDbra, LabelOrphanSubnm, LabelDbrInsteadOfDbrw, LabelMultipleDb, LabelConditional, LabelArithmetic };

        /// <summary>The ids of the rules a check can produce.</summary>
        public static IEnumerable<string> BuiltinRuleIds { get { return RuleLabelsById.Keys; } }

        /// <summary>The display labels of the rules a check can produce.</summary>
        public static IEnumerable<string> BuiltinRuleLabels { get { return RuleLabelsById.Values; } }

        /// <summary>True when <paramref name="id"/> names one of the rules this check can produce.</summary>
        public static bool IsBuiltinRuleId(string id)
        {
            // The null test comes first because Dictionary.ContainsKey throws on a null key.
            return id != null && RuleLabelsById.ContainsKey(id);
        }

        /// <summary>
        /// Analyzes the supplied cells for best-practice issues.
        /// Returns a dictionary of rule label → cells in violation so the caller can highlight them.
        /// </summary>
        /// <param name="cells">All formula cells in scope. Cells without a formula are ignored.</param>
        public static Dictionary<string, List<FormulaCell>> Analyze(IReadOnlyList<FormulaCell> cells, CustomRuleSet customRules = null)
        {
            // Label to cells; a duplicate group puts all its cells into one list, and a cell
            // breaking several rules appears under each label.
            Dictionary<string, List<FormulaCell>> result = new Dictionary<string, List<FormulaCell>>();

            foreach (Anomaly anomaly in AnalyzeAnomalies(cells, customRules))
            {
                foreach (FormulaCell cell in anomaly.Cells)
                {
                    PutInCollection(result, anomaly.Rule, cell);
                }
            }

            return result;
        }

        /// <summary>
        /// The individual anomalies a check finds, each on its own - the report shows them one at a time. The duplicate SUBNM and duplicate DBRA
        /// rules keep all their cells in one anomaly; every other rule is flagged per cell.
        /// </summary>
        public static List<Anomaly> AnalyzeAnomalies(IReadOnlyList<FormulaCell> cells, CustomRuleSet customRules = null)
        {
            List<Anomaly> anomalies = new List<Anomaly>();

            if (cells == null || cells.Count == 0)
            {
                return anomalies;
            }

            // Falling back to CustomRuleSet.Empty lets the rest of the method use customs without
            // null checks.
            CustomRuleSet customs = customRules ?? CustomRuleSet.Empty;

            foreach (FormulaCell cell in cells)
            {
                // Cells without formula text are skipped here and filtered the same way in the
                // SUBNM, DBRA and reference passes below.
                if (cell == null || string.IsNullOrEmpty(cell.Formula))
                {
                    continue;
                }

                // Strip string literals before counting DB* occurrences so text constants don't trick us
                string stripped = StringLiteralPattern.Replace(cell.Formula, "\"\"");
                // Count TOTAL DB* occurrences across all variants (DBRW, DBHW, DBR, DBH) - a cell is
                // a violation whenever its overall DB load is more than one, regardless of which variants are mixed.
                int dbCount = DbFunctionAll.Matches(stripped).Count;

                // A cell whose stripped text has two or more DbFunctionAll matches is flagged once
                // here; the checks below still run on it, so one cell can yield several findings.
                if (dbCount > 1)
                {
                    AddBuiltin(anomalies, customs, IdMultipleDb, cell);
                }

                // Both the conditional and arithmetic rules need at least one DbFunctionAll match,
                // so a formula matching only ConditionalPattern or ArithmeticPattern is never
                // flagged by them.
                if (dbCount > 0 && ConditionalPattern.IsMatch(stripped))
                {
                    AddBuiltin(anomalies, customs, IdConditional, cell);
                }

                if (dbCount > 0 && ArithmeticPattern.IsMatch(stripped))
                {
                    AddBuiltin(anomalies, customs, IdArithmetic, cell);
                }

                // A DBR that could have been a DBRW.
                if (DbrFunctionPattern.IsMatch(stripped))
                {
                    AddBuiltin(anomalies, customs, IdDbrInsteadOfDbrw, cell);
                }

                // Custom rules - user-defined regex anti-patterns.
                foreach (CustomRule rule in customs.Rules)
                {
                    // Each custom rule sees both the raw formula and the literal-stripped text;
                    // every violation becomes its own anomaly, unaffected by which built-ins are
                    // switched off.
                    if (rule.IsViolatedBy(cell.Formula, stripped))
                    {
                        anomalies.Add(CustomAnomaly(rule, cell));
                    }
                }
            }

            // SUBNM cells are picked by matching the raw formula, not the stripped text, and this
            // list feeds both the duplicate and the orphan passes.
            List<FormulaCell> subnmCells = cells.Where(c => c != null && !string.IsNullOrEmpty(c.Formula) && SubnmPattern.IsMatch(c.Formula)).ToList();

            // Duplicate subsets - same dimension and subset in different cells.
            foreach (IGrouping<string, FormulaCell> group in subnmCells.GroupBy(c => SubsetKey(c.Formula)).Where(g => g.Key != null && g.Count() > 1))
            {
                // All cells sharing a SubsetKey go into one anomaly; formulas with fewer than two
                // arguments get a null key and are never grouped.
                AddBuiltin(anomalies, customs, IdDuplicateSubnm, group.ToList());
            }

            // Duplicate DBRA - the same arguments in different cells.
            foreach (IGrouping<string, FormulaCell> group in cells.Where(c => c != null && !string.IsNullOrEmpty(c.Formula) && DbraPattern.IsMatch(c.Formula)).ToList().GroupBy(c => DbraArgsKey(c.Formula)).Where(g => g.Key != null && g.Count() > 1))
            {
                // Same grouping for DBRA cells, but the key is every normalised argument, so the
                // cells must agree on all arguments in order.
                AddBuiltin(anomalies, customs, IdDuplicateDbra, group.ToList());
            }

            // Orphan subsets - a SUBNM never referenced by any other cell's formula.
            if (customs.IsBuiltinEnabled(IdOrphanSubnm))
            {
                // Checked before the reference map is built, so a disabled orphan rule skips that
                // work; AddBuiltin would drop its findings anyway.
                HashSet<string> referenced = SubsetsReferencedElsewhere(cells);

                foreach (FormulaCell c in subnmCells)
                {
                    // A SUBNM cell that refers only to itself, or is named only inside string
                    // literals, stays an orphan; cells outside the list passed in are never seen
                    // as referencers.
                    if (!referenced.Contains(CellRefKey(c.Sheet, c.Address)))
                    {
                        AddBuiltin(anomalies, customs, IdOrphanSubnm, c);
                    }
                }
            }

            // Order by position - rows first, then columns - so the report reads top-to-bottom, left-to-right.
            return anomalies.OrderBy(CellSortKey).ToList();
        }

        /// <summary>
        /// Buckets a set of anomalies by rule, ordered for display - the TM1 built-in rules first (in their display order), then
        /// the custom rules, each in the order the rule produced it. Groups with no anomalies are not returned.
        /// </summary>
        public static List<AnomalyGroup> GroupAnomalies(IReadOnlyList<Anomaly> anomalies, CustomRuleSet customRules = null)
        {
            List<AnomalyGroup> groups = new List<AnomalyGroup>();

            if (anomalies == null || anomalies.Count == 0)
            {
                return groups;
            }

            // Keyed by label, so a custom rule whose name equals a built-in label shares that
            // built-in's group.
            Dictionary<string, AnomalyGroup> byRule = new Dictionary<string, AnomalyGroup>();

            foreach (Anomaly anomaly in anomalies)
            {
                // Null anomalies and anomalies without a label are dropped, here and in the
                // leftover pass below.
                if (anomaly == null || anomaly.Rule == null)
                {
                    continue;
                }

                AnomalyGroup group;
                if (!byRule.TryGetValue(anomaly.Rule, out group))
                {
                    group = new AnomalyGroup { Rule = anomaly.Rule };
                    byRule[anomaly.Rule] = group;
                }

                // Anomalies keep their input order inside a group, so a list from AnalyzeAnomalies
                // stays in position order.
                group.Anomalies.Add(anomaly);
            }

            // Display order: built-ins (in their display order), then custom rules (in the order the user defined them).
            foreach (string ruleLabel in BestPracticeOrder.Concat((customRules ?? CustomRuleSet.Empty).Rules.Select(r => r.Name)))
            {
                AnomalyGroup group;
                if (byRule.TryGetValue(ruleLabel, out group))
                {
                    groups.Add(group);
                    // Removing the group marks it as placed, so a custom name listed twice, or met
                    // again in the leftover pass, adds the group only once.
                    byRule.Remove(ruleLabel);
                }
            }

            // Anything left (a rule that is not in the order list) - keep it, in the order it appears.
            foreach (Anomaly anomaly in anomalies)
            {
                AnomalyGroup group;
                // Groups whose label is neither built-in nor a passed custom rule name land here
                // in first-appearance order, including custom findings when customRules is
                // omitted.
                if (anomaly != null && anomaly.Rule != null && byRule.TryGetValue(anomaly.Rule, out group))
                {
                    groups.Add(group);
                    byRule.Remove(anomaly.Rule);
                }
            }

            return groups;
        }

        // --- Helpers ---

        private static void AddBuiltin(List<Anomaly> anomalies, CustomRuleSet customs, string ruleId, FormulaCell cell)
        {
            // Wraps one cell in a list so per-cell and grouped findings build the same Anomaly
            // shape.
            AddBuiltin(anomalies, customs, ruleId, new List<FormulaCell> { cell });
        }

        private static void AddBuiltin(List<Anomaly> anomalies, CustomRuleSet customs, string ruleId, List<FormulaCell> cells)
        {
            // A rule switched off in the CustomRuleSet adds nothing; otherwise the set also
            // supplies the severity, and built-in findings never get a description or remedy.
            if (!customs.IsBuiltinEnabled(ruleId))
            {
                return;
            }

            anomalies.Add(new Anomaly
            {
                RuleId = ruleId,
                Rule = RuleLabelsById[ruleId],
                Severity = customs.BuiltinSeverity(ruleId),
                Cells = cells,
            });
        }

        private static Anomaly CustomAnomaly(CustomRule rule, FormulaCell cell)
        {
            // Each custom finding covers exactly one cell, even when the same rule matches many
            // cells.
            return new Anomaly
            {
                RuleId = rule.Id,
                Rule = rule.Name,
                Severity = rule.Severity,
                Description = rule.Description,
                Remedy = rule.Remedy,
                IsCustom = true,
                Cells = new List<FormulaCell> { cell },
            };
        }

        // A single key for an anomaly's position, to sort by - the top-left-most of its cells, row first then column (so cell counts don't skew it); an
        // anomaly with no parsable cell address sorts last.
        private static long CellSortKey(Anomaly anomaly)
        {
            // Stays long.MaxValue for an anomaly with no cells, so such anomalies sort after those
            // whose addresses failed to parse (MaxValue - 1).
            long best = long.MaxValue;

            foreach (FormulaCell cell in anomaly.Cells)
            {
                int row;
                int column;
                ParseCellAddress(cell.Address, out row, out column);

                // Multiplying the row by 100000 keeps every column below the next row's key.
                // Example: C27 gives 27*100000+3 = 2700003 and B28 gives 2800002, so C27 comes
                // first even though B is further left.
                long key = (row == 0 && column == 0) ? long.MaxValue - 1 : (long)row * 100000L + column;
                if (key < best)
                {
                    best = key;
                }
            }

            // Anomalies with equal keys keep their detection order, since LINQ OrderBy is a stable
            // sort.
            return best;
        }

        // Splits a (possibly absolute, e.g. $C$27) A1 address into its 1-based row and column numbers; 0,0 when it can't.
        private static void ParseCellAddress(string address, out int row, out int column)
        {
            row = 0;
            column = 0;

            if (string.IsNullOrEmpty(address))
            {
                return;
            }

            // Dropping '$' makes absolute and relative forms parse alike.
            string plain = address.Replace("$", "");
            int i = 0;

            // Letters are read as base 26 with A=1. Example: AB5 gives 1 for A, then 1*26 + 2 = 28
            // for B, and the remaining "5" becomes row 5.
            for (; i < plain.Length && char.IsLetter(plain[i]); i++)
            {
                column = (column * 26) + (char.ToUpperInvariant(plain[i]) - 'A' + 1);
            }

            // TryParse leaves row 0 when the rest is not a number, such as an empty tail.
            int.TryParse(plain.Substring(i), out row);
        }

        /// <summary>
        /// Splits a function formula's arguments at the TOP level only, i.e. commas that are not nested inside brackets
        /// or string literals. Returns an empty list when the formula has no bracketed argument list.
        /// </summary>
        public static List<string> SplitArgs(string formula)
        {
            List<string> args = new List<string>();

            if (string.IsNullOrEmpty(formula))
            {
                return args;
            }

            // Everything between the first '(' and the last ')' is split. Example:
            // =IF(SUBNM(a,b),1) gives SUBNM(a,b) and 1, the outer call's arguments.
            int open = formula.IndexOf('(');
            int close = formula.LastIndexOf(')');
            if (open < 0 || close <= open)
            {
                return args;
            }

            string body = formula.Substring(open + 1, close - open - 1);
            int depth = 0;
            bool inString = false;
            int start = 0;

            for (int i = 0; i < body.Length; i++)
            {
                char charValue = body[i];
                // A quote toggles string mode, so commas and brackets inside literals are ignored;
                // an escaped "" toggles twice and leaves the mode unchanged.
                if (charValue == '"')
                {
                    inString = !inString;
                }
                else if (!inString && charValue == '(')
                {
                    depth++;
                }
                else if (!inString && charValue == ')')
                {
                    depth--;
                }
                else if (!inString && charValue == ',' && depth == 0)
                {
                    // Only depth-0 commas split. Example: the body A1,F(B1,C1) yields A1 and
                    // F(B1,C1).
                    args.Add(body.Substring(start, i - start));
                    start = i + 1;
                }
            }

            // The last argument is added after the loop, so an empty body such as () still yields
            // one empty argument, which both key builders turn into a null key.
            args.Add(body.Substring(start));
            return args;
        }

        // Normalises a single function argument: trims whitespace, removes double quotes, lowercases.
        private static string Norm(string arg)
        {
            // Trim('"') removes every leading and trailing quote, so "Top", Top and " TOP " all
            // normalise to top; a null argument becomes the empty string.
            return arg == null ? string.Empty : arg.Trim().Trim('"').Trim().ToLowerInvariant();
        }

        // A duplicate-SUBNM key: the formula's first two normalised arguments; null when it has fewer than two.
        private static string SubsetKey(string formula)
        {
            // Example: =SUBNM("Region","Top","") splits into three arguments and keys to
            // region||top; arguments after the second are ignored.
            List<string> args = SplitArgs(formula);
            if (args.Count < 2)
            {
                return null;
            }

            return Norm(args[0]) + "||" + Norm(args[1]);
        }

        // A duplicate-DBRA key: all of the formula's normalised arguments, in order; null when it has fewer than two.
        private static string DbraArgsKey(string formula)
        {
            List<string> args = SplitArgs(formula);
            if (args.Count < 2)
            {
                return null;
            }

            // Example: arguments "Cube", A1, "Attr" key to cube||a1||attr; arguments are compared
            // as text, so A1 and $A$1 give different keys.
            return string.Join("||", args.Select(Norm));
        }

        // The cells that a formula in some other cell refers to, as CellRefKey keys.
        private static HashSet<string> SubsetsReferencedElsewhere(IReadOnlyList<FormulaCell> cells)
        {
            // Maps each referenced cell key to the keys of the cells whose formulas refer to it.
            Dictionary<string, HashSet<string>> referencedBy = new Dictionary<string, HashSet<string>>();

            foreach (FormulaCell cell in cells)
            {
                if (cell == null || string.IsNullOrEmpty(cell.Formula))
                {
                    continue;
                }

                // String literals are blanked first so addresses written inside text are not taken
                // as references.
                string stripped = StringLiteralPattern.Replace(cell.Formula, "\"\"");
                string referencingKey = CellRefKey(cell.Sheet, cell.Address);

                foreach (Match match in CellReferencePattern.Matches(stripped))
                {
                    // When the group named by Localization.Messages.hZ() took no part in the
                    // match, the referencing cell's own sheet is used.
                    string sheet = match.Groups[Localization.Messages.hZ()].Success ? match.Groups[Localization.Messages.hZ()].Value : cell.Sheet;
                    string address = match.Groups[Localization.Messages.hz()].Value + match.Groups[Localization.Messages.IA()].Value;
                    string targetKey = CellRefKey(sheet, address);

                    HashSet<string> referencers;
                    if (!referencedBy.TryGetValue(targetKey, out referencers))
                    {
                        referencers = new HashSet<string>();
                        referencedBy[targetKey] = referencers;
                    }

                    referencers.Add(referencingKey);
                }
            }

            HashSet<string> referenced = new HashSet<string>();

            foreach (KeyValuePair<string, HashSet<string>> entry in referencedBy)
            {
                // A target counts only if some referencer differs from it, which excludes a cell
                // that refers only to itself.
                if (entry.Value.Any(key => key != entry.Key))
                {
                    referenced.Add(entry.Key);
                }
            }

            return referenced;
        }

        // The cell a cell reference (Sheet, local address) points at, as a dictionary key: lower-cased sheet, '$'-stripped upper-cased address (so $C$27 = C27).
        private static string CellRefKey(string sheet, string localAddress)
        {
            return (sheet ?? string.Empty).ToLowerInvariant() + "\u0001" + (localAddress ?? string.Empty).Replace("$", "").ToUpperInvariant();
        }

        private static void PutInCollection(Dictionary<string, List<FormulaCell>> dictionary, string label, FormulaCell cell)
        {
            List<FormulaCell> list;
            if (!dictionary.TryGetValue(label, out list))
            {
                list = new List<FormulaCell>();
                dictionary[label] = list;
            }

            // Creates the list on a label's first use, so the result holds only labels that have
            // cells.
            list.Add(cell);
        }
    }
}
