// Constants of Pelbedex.Core.Constants whose values the code itself states.

namespace Pelbedex.Core
{
    internal static class Constants
    {
        public const string EMPTY_STRING = "";
    }
}
