/*
 * Wraps a connection so it can serve as the instance context, exposing its name, its cube names
 * and a view lookup by name. FromCurrentlyConnected chooses the connection from logged-in ones
 * only and returns null when none is logged in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Pelbedex.TM1.API;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    public class InstanceContext : IInstanceContext
    {
        private readonly Instance _inner;

        public InstanceContext(Instance inst) { _inner = inst; }
        public string Name => _inner.Name;
        /// <summary>
        /// Null Cubes yields an empty sequence instead of null.
        /// </summary>
        public IEnumerable<string> CubeNames => _inner.Cubes == null ? new string[0] : _inner.Cubes.Keys;

        public async Task<System.Collections.Generic.IReadOnlyList<View>> FindViewsByNameAsync(string cube, string viewName)
        {
            // Keep a PRIVATE view with the same name as a public one instead of
            // silently dropping it: the result holds the public match(es) first,
            // then this user's private match(es).
            var pub = _inner.GetViews(cube, false);
            var priv = _inner.GetViews(cube, true);
            // Both lookups run concurrently, so a failure in either surfaces here.
            await Task.WhenAll(pub, priv);
            var hits = new List<View>();
            // Names are matched case-insensitively. Each matching view's Private flag is
            // overwritten to reflect the list it came from, and a null list counts as empty.
            foreach (var v in pub.Result ?? new View[0])
            {
                if (string.Equals(v.Name, viewName, StringComparison.OrdinalIgnoreCase))
                {
                    v.Private = false;
                    hits.Add(v);
                }
            }
            foreach (var v in priv.Result ?? new View[0])
            {
                if (string.Equals(v.Name, viewName, StringComparison.OrdinalIgnoreCase))
                {
                    v.Private = true;
                    hits.Add(v);
                }
            }
            return hits;
        }

        public static IInstanceContext FromCurrentlyConnected(string instanceName)
        {
            if (Instances.Current == null || Instances.Current.Count == 0) return null;
            var live = Instances.Current.Values.Where(b => b.IsLoggedIn).ToList();
            if (live.Count == 0) return null;
            if (!string.IsNullOrEmpty(instanceName))
            {
                // The exact name is tried first, then a case-insensitive match. Unlike
                // ResolveInstance there is no fallback to logged-out connections, so an unmatched
                // name gets the first live one.
                var m = live.FirstOrDefault(b => string.Equals(b.Name, instanceName, StringComparison.Ordinal))
                    ?? live.FirstOrDefault(b => string.Equals(b.Name, instanceName, StringComparison.OrdinalIgnoreCase));
                if (m != null) return new InstanceContext(m);
            }
            return new InstanceContext(live[0]);
        }
    }
}
