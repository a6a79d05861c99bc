namespace Pelbedex.TM1.AI.Tools.MdxForm
{
    public sealed partial class MdxHierarchyRef
    {
        /// <summary>The hierarchy as MDX names it: [Dimension].[Hierarchy].</summary>
        public string Text => MdxText.Hierarchy(Dimension, Hierarchy);
    }
}
