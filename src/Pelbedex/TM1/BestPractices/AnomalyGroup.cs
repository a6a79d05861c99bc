/*
 * Collects the anomalies that share one rule label, which GroupAnomalies uses as the grouping key
 * and keeps in report order.
 */
using System.Collections.Generic;

namespace Pelbedex.TM1.BestPractices
{
    /// <summary>The anomalies of one rule, for display.</summary>
    public sealed class AnomalyGroup
    {
        private List<Anomaly> anomalies = new List<Anomaly>();

        public string Rule { get; set; }

        public List<Anomaly> Anomalies
        {
            get { return anomalies; }
            set { anomalies = value; }
        }
    }
}
