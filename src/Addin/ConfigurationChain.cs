/*
 * Tracks which context is in effect. Each push links the new context to the newest non-retired one
 * and makes it active. Retiring a context either moves the active reference back to a live
 * predecessor or, if that context is no longer active, leaves it to be skipped later. GetActive
 * falls back to the fallback context and then to PulseContext.Default.
 */
using System.Threading;

namespace Addin
{
    /// <summary>
    /// Stack of pushed contexts with an optional fallback. Retired contexts are skipped when
    /// the active one is resolved.
    /// </summary>
    internal class ConfigurationChain
    {
        private volatile PulseContext _active;
        private volatile PulseContext _fallback;

        public PulseContext GetActive()
        {
            return _active ?? _fallback ?? PulseContext.Default;
        }

        public PulseContext Push(string first, string second, string third, string fourth)
        {
            return PushWithRules(first, second, third, fourth, null);
        }

        public PulseContext PushWithRules(string first, string second, string third, string fourth, string[] rules)
        {
            PulseContext context = new PulseContext(first, second, third, fourth, rules, SliceLogging.PushedContextSource);
            // Linking to FirstLive rather than to _active keeps retired nodes out of the new
            // chain.
            context.SetPrevious(FirstLive(_active));
            _active = context;
            return context;
        }

        public void Retire(PulseContext context)
        {
            if (context == null)
            {
                return;
            }

            context.SetRetired(true);
            // The exchange only takes place while context is still active, so retiring an older
            // context never replaces a newer one pushed above it.
            Interlocked.CompareExchange(ref _active, FirstLive(context.GetPrevious()), context);
        }

        public void ClearAll()
        {
            for (PulseContext node = _active; node != null; node = node.GetPrevious())
            {
                node.SetRetired(true);
            }
            // The fallback survives ClearAll, and only ClearFallback removes it.
            _active = null;
        }

        private static PulseContext FirstLive(PulseContext node)
        {
            while (node != null && node.IsRetired())
            {
                node = node.GetPrevious();
            }
            return node;
        }

        public void SetFallback(string first, string second, string third)
        {
            _fallback = new PulseContext(first, second, third, null, null, SliceLogging.FallbackContextSource);
        }

        public void ClearFallback()
        {
            _fallback = null;
        }
    }
}
