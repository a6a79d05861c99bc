namespace Pelbedex.TM1.AI.Tools.MdxForm
{
    /// <summary>The place of a dimension in a form: on rows, on columns, or as a header (slicer).</summary>
    public enum MdxAxis
    {
        Rows,
        Columns,
        Headers
    }
}
