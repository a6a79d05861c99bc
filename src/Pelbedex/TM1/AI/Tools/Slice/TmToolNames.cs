// Constants of Pelbedex.TM1.AI.Tools.Slice.TmToolNames whose values the code itself states.

namespace Pelbedex.TM1.AI.Tools.Slice
{
    internal static class TmToolNames
    {
        internal static class Form
        {
            public const string StructureGet = "tm_form_structure_get";
        }
    }
}
