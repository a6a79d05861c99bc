/*
 * Computes worksheet grid positions from a slice's header, row and column counts plus
 * caller-supplied offset, indent and span, and holds one laid-out sheet's data.
 */
using System;

namespace Addin
{
	internal sealed class GridMetrics
	{
		public int Offset;

		public int Indent;

		public int HeaderCount;

		public int RowCount;

		public int ColumnCount;

		public int Span;

		/// <summary>
		/// Always one less than HeaderEnd: with Offset 2 and 3 headers, the body starts at 9 and
		/// the headers end at 10.
		/// </summary>
		public int BodyStart()
		{
			return Offset + HeaderCount + 4;
		}

		public int HeaderEnd()
		{
			return Offset + HeaderCount + 5;
		}

		public int TotalWidth()
		{
			return Offset + HeaderCount + ColumnCount + 5;
		}

		public int WidthAfterOffset()
		{
			// Worked example: Offset 2, 3 headers, 4 columns gives TotalWidth 14, so 14 - 2 + 1 =
			// 13.
			return TotalWidth() - Offset + 1;
		}

		public int TotalRows()
		{
			return Indent + RowCount;
		}

		public int MinRowSpan()
		{
			// The Max keeps the result at least Indent + 1, even with zero rows and Span 1.
			return Math.Max(this.TotalRows() + Span - 1, Indent + 1);
		}

		public int MaxRowSpan()
		{
			return Math.Max(this.TotalRows() + Math.Max(Span, ColumnCount) - 1, Indent + 1);
		}

		/// <summary>
		/// A dirty state forces Span to 1, so MinRowSpan reduces to TotalRows.
		/// </summary>
		public static GridMetrics Create(SliceState state, int offset, int indent, int span)
		{
			return new GridMetrics
			{
				Offset = offset,
				Indent = indent,
				HeaderCount = state.Query.Headers.Count,
				RowCount = state.Query.Rows.Count,
				ColumnCount = state.Query.Columns.Count,
				Span = (state.IsDirty ? 1 : span)
			};
		}
	}

	internal sealed class SheetData
	{
		public string Title;

		public string Caption;

		public string Footer;

		public int FirstRow;

		public int LastRow;

		public int RowTotal;

		public int ColumnIndex;

		public int Width;

		public int Height;

		public object[,] Cells;

		public bool[] HiddenColumns;

		public string SheetName;

		public string FileName;

		public bool HasHeader;

		public string Tag;

		public int Depth;

		public int Level;
	}
}
