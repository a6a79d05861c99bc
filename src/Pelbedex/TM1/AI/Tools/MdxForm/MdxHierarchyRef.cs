/*
 * Pairs a dimension name with the name of the hierarchy playing it.
 */
namespace Pelbedex.TM1.AI.Tools.MdxForm
{
    //   a dimension and the hierarchy that plays it
    public sealed partial class MdxHierarchyRef
    {
        public string Dimension { get; set; }
        public string Hierarchy { get; set; }
    }
}
