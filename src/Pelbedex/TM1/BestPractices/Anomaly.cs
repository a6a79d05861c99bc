/*
 * Holds one finding from the analyzer: the rule's id and display label, its severity (Warning
 * unless set), and the cells it covers. Built-in findings leave Description and Remedy unset,
 * while custom findings fill them in and set IsCustom.
 */
using System.Collections.Generic;

namespace Pelbedex.TM1.BestPractices
{
    /// <summary>A single best-practice finding: the rule it breaks and the cells involved.</summary>
    public sealed class Anomaly
    {
        private RuleSeverity severity = RuleSeverity.Warning;
        private List<FormulaCell> cells = new List<FormulaCell>();

        public string RuleId { get; set; }

        public string Rule { get; set; }

        public RuleSeverity Severity
        {
            get { return severity; }
            set { severity = value; }
        }

        public string Description { get; set; }

        public string Remedy { get; set; }

        public bool IsCustom { get; set; }

        public List<FormulaCell> Cells
        {
            get { return cells; }
            set { cells = value; }
        }
    }
}
