using System.Collections.Generic;
using System.Threading.Tasks;
using Pelbedex.TM1.API;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    /// <summary>Instance services for one loaded model.</summary>
    public interface IInstanceContext
    {
        /// <summary>
        /// The name of the loaded model this context serves.
        /// </summary>
        string Name { get; }
        /// <summary>
        /// The cubes that can be searched for views.
        /// </summary>
        IEnumerable<string> CubeNames { get; }

        /// <summary>Return all views on <paramref name="cube"/> whose name matches
        /// <paramref name="viewName"/>.</summary>
        Task<IReadOnlyList<View>> FindViewsByNameAsync(string cube, string viewName);
    }
}
