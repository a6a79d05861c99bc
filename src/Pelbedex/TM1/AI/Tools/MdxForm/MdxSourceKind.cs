namespace Pelbedex.TM1.AI.Tools.MdxForm
{
    /// <summary>Where a form's MDX comes from.</summary>
    public enum MdxSourceKind
    {
        Literal,
        TextCell,
        Block,
        Composed,
        ArcComposed,
        OtherFormula
    }
}
