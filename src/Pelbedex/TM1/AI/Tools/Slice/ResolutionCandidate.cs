namespace Pelbedex.TM1.AI.Tools.Slice
{
    /// <summary>One candidate element, with its score and the reason it matched.</summary>
    public class ResolutionCandidate
    {
        public string Element { get; set; }
        public string Caption { get; set; }
        public string Dimension { get; set; }
        public string Hierarchy { get; set; }
        /// <summary>
        /// Higher means a closer match.
        /// </summary>
        public double Score { get; set; }
        public string Reason { get; set; }
    }
}
