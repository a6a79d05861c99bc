using System.Collections.Generic;
using System.Threading.Tasks;
using Pelbedex.TM1.API;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    /// <summary>A pluggable path to resolve one natural-language label to canonical member(s).</summary>
    public interface IResolveStrategy
    {
        /// <summary>
        /// Returns candidate members for one label. siblingMembers holds the other labels of the
        /// request, which can help disambiguate.
        /// </summary>
        Task<List<ResolutionCandidate>> FindCandidates(Instance instance, string dimension, string hierarchy,
            string naturalText, IReadOnlyList<string> siblingMembers);
    }
}
