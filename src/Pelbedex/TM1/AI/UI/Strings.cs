// Constants of Pelbedex.TM1.AI.UI.Strings whose values the code itself states.

namespace Pelbedex.TM1.AI.UI
{
    internal static class Strings
    {
        public const string LiteralSpace = " ";
    }
}
