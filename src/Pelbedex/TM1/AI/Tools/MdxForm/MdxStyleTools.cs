/*
 * Holds a style plan as plain data: cell styles for each report region, where a null property
 * marks it as unset, an optional highlight plan with a clear flag, a reset flag and a notes list
 * that always starts empty, plus an exception for styling errors.
 */
using System;
using System.Collections.Generic;
using static Pelbedex.TM1.AI.Tools.Slice.ConditionalFormat;

namespace Pelbedex.TM1.AI.Tools.MdxForm
{
  public sealed class MdxCellStyle
  {
    public int? Fill { get; set; }
    public bool NoFill { get; set; }

    public int? FontColor { get; set; }
    public bool? Bold { get; set; }
    public bool? Italic { get; set; }
    public double? FontSize { get; set; }

    public string Align { get; set; }
    public string Border { get; set; }
    public string NumberFormat { get; set; }

    /// <summary>
    /// True only when every property is null and NoFill is false, so setting NoFill alone makes the
    /// style non-empty.
    /// </summary>
    public bool IsEmpty =>
      Fill == null && !NoFill && FontColor == null &&
      Bold == null && Italic == null && FontSize == null &&
      Align == null && Border == null && NumberFormat == null;
  }

  public sealed class MdxStylePlan
  {
    public bool Reset { get; set; }

    public MdxCellStyle ColumnHeaders { get; set; }
    public MdxCellStyle RowHeaders { get; set; }
    public MdxCellStyle Values { get; set; }
    public MdxCellStyle TotalRows { get; set; }
    public MdxCellStyle LeafRows { get; set; }

    public CfPlan Highlight { get; set; }
    public bool ClearHighlight { get; set; }

    /// <summary>
    /// The private setter means the list can't be replaced from outside, so callers add notes to
    /// this one instance.
    /// </summary>
    public List<string> Notes { get; private set; } = new List<string>();
  }

  public class MdxStyleException : Exception
  {
    public MdxStyleException(string message)
      : base(message) { }
  }
}
