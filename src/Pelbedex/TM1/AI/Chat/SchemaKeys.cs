// Constants of Pelbedex.TM1.AI.Chat.SchemaKeys whose values the code itself states.

namespace Pelbedex.TM1.AI.Chat
{
    internal static class SchemaKeys
    {
        public const string Type = "type";
        public const string Properties = "properties";
        public const string Description = "description";
    }
}
