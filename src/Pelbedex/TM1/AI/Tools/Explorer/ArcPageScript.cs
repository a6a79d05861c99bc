/*
 * Puts data into a page script: a JSON object is also a script literal.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Tools.Explorer
{
    internal static class ArcPageScript
    {
        internal static string Literal(JObject value) => value.ToString(Formatting.None);
    }
}
