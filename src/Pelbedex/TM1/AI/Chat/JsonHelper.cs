// Constants of Pelbedex.TM1.AI.Chat.JsonHelper whose values the code itself states.

namespace Pelbedex.TM1.AI.Chat
{
    internal static class JsonHelper
    {
        public const string TypeObject = "object";
        public const string TypeString = "string";
    }
}
