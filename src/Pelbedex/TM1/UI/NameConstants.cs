// Accessor for the string resource Pelbedex.TM1.UI.NameConstants; the resource is not in this repository, so each member returns null.
using System.Resources;

namespace Pelbedex.TM1.UI
{
    internal static class NameConstants
    {
        static readonly ResourceManager resources = new ResourceManager("Pelbedex.TM1.UI.NameConstants", typeof(NameConstants).Assembly);

        static string Read(string name)
        {
            try { return resources.GetString(name); }
            catch (MissingManifestResourceException) { return null; }
        }

        public static string Z => Read(nameof(Z));
    }
}
