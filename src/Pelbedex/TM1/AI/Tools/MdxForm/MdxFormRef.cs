/*
 * Holds what is needed to find and redraw a composed MDX form later: the workbook and anchor, the
 * control cell holding the MDX, the ranges taken by row headers, column headers, data, chart
 * source and formats, and the row and column bands the form covers. The class only stores values;
 * HeadersOnSheet is its one derived member, computed from Kind and Arc.
 */
namespace Pelbedex.TM1.AI.Tools.MdxForm
{
    /// <summary>
    /// The compact stored reference of a composed MDX form: instance, workbook
    /// name and anchor, plus the ranges the form occupies.
    /// </summary>
    public sealed class MdxFormRef
    {
        public string Id { get; set; }

        public string Instance { get; set; }

        public string WorkbookName { get; set; }

        public string SheetName { get; set; }

        public string AnchorAddress { get; set; }

        /// <summary>The control sheet holding the MDX cell.</summary>
        public string MdxSheetName { get; set; }

        public string MdxCellAddress { get; set; }

        public string MdxFormula { get; set; }

        public string Mdx { get; set; }

        /// <summary>
        /// Together with Arc, this decides HeadersOnSheet.
        /// </summary>
        public MdxSourceKind Kind { get; set; }

        public ArcComposedForm Arc { get; set; }

        public bool WriteBack { get; set; }

        /// <summary>Whether the grid has been rendered.</summary>
        public bool Rendered { get; set; }

        /// <summary>
        /// Composed forms with titles carry their headers on the sheet; other
        /// grids keep an unheaded block.
        /// </summary>
        public bool HeadersOnSheet
        {
            // True only for an ArcComposed form whose Arc is present and has at least one title; a
            // composed form with no titles or a null Arc counts as unheaded.
            get { return Kind == MdxSourceKind.ArcComposed && Arc != null && Arc.Titles.Count > 0; }
        }

        /// <summary>
        /// The row-label block of the form.
        /// </summary>
        public string RowHeadersAddress { get; set; }

        public string ColumnHeadersAddress { get; set; }

        public string DataAddress { get; set; }

        /// <summary>
        /// The numeric range a chart serializes from; null when there is none.
        /// </summary>
        public string ChartSourceAddress { get; set; }

        /// <summary>
        /// Where the composed cells' number-format and color ranges live.
        /// </summary>
        public string FormatSheetName { get; set; }

        public string FormatAddress { get; set; }

        /// <summary>
        /// The whole footprint of the form as row and column bands: Top is the
        /// smallest affected row, Bottom the largest, Left/Right the column band.
        /// </summary>
        public int Top { get; set; }

        public int Bottom { get; set; }

        public int Left { get; set; }

        public int Right { get; set; }
    }
}
