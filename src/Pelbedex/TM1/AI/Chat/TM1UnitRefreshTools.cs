// Accessor for the string resource Pelbedex.TM1.AI.Chat.TM1UnitRefreshTools; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.AI.Chat
{
    internal static class TM1UnitRefreshTools
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.Chat.TM1UnitRefreshTools");

        static string Read(string name) => resources.Read(name);

        public static string Name => Read(nameof(Name));
        public static string StopThreadsParam => Read(nameof(StopThreadsParam));
    }
}
