/*
 * Holds a parsed query as plain mutable objects: MdxFactor slots for the column and row axes,
 * MdxHeader entries for the WHERE tuple, verbatim WITH and DIMENSION PROPERTIES text, and per-axis
 * flags. Nothing here parses or validates; other code turns the model into text or rewrites
 * individual Set strings. Clone gives an independent copy, so one copy can be edited without
 * changing the other.
 */
using System.Collections.Generic;
using System.Linq;

namespace Pelbedex.TM1.AI.Tools.MdxForm
{
	/// <summary>
	/// One dimension slot on an axis: an explicit dimension (with an optional explicit or default
	/// hierarchy) and its set expression.
	/// </summary>
	public sealed class MdxFactor
	{
		public string Dimension { get; set; }
		public string Hierarchy { get; set; }
		public string Set { get; set; }

		public MdxFactor Clone()
		{
			// Member-wise copy; all three members are strings, so the copy shares no mutable state
			// with the original.
			return new MdxFactor() { Dimension = Dimension, Hierarchy = Hierarchy, Set = Set };
		}
	}

	/// <summary>
	/// A member on the WHERE axis. Either a single explicit element (Element held as an element
	/// name, no brackets) or an opaque MDX member/set/tuple expression under Clause.
	/// </summary>
	public sealed partial class MdxHeader
	{
		public string Dimension { get; set; }
		public string Hierarchy { get; set; }
		public string Element { get; set; }
		public string Clause { get; set; }

		public MdxHeader Clone()
		{
			return new MdxHeader() { Dimension = Dimension, Hierarchy = Hierarchy, Element = Element, Clause = Clause };
		}
	}

	/// <summary>
	/// The form engine's structured model of an MDX query. Writing regenerates text from this model.
	/// </summary>
	public sealed class MdxQuery
	{
		/// <summary>
		/// The four lists are created once here and their setters are private, so callers fill them
		/// in place and never find them null; Clone relies on this by appending to the new
		/// instance's lists.
		/// </summary>
		public MdxQuery()
		{
			WithClauses = new List<string>();
			Columns = new List<MdxFactor>();
			Rows = new List<MdxFactor>();
			Headers = new List<MdxHeader>();
		}

		/// <summary>WITH clauses, verbatim, in order.</summary>
		public List<string> WithClauses { get; private set; }

		/// <summary>The SELECT ... FROM cube name.</summary>
		public string Cube { get; set; }

		public List<MdxFactor> Columns { get; private set; }
		public List<MdxFactor> Rows { get; private set; }
		public bool NonEmptyColumns { get; set; }
		public bool NonEmptyRows { get; set; }
		public bool IgnoreBadTuplesColumns { get; set; }
		public bool IgnoreBadTuplesRows { get; set; }

		/// <summary>DIMENSION PROPERTIES text of an axis, verbatim.</summary>
		public string ColumnsProperties { get; set; }
		public string RowsProperties { get; set; }

		public List<MdxHeader> Headers { get; private set; }

		/// <summary>
		/// Returns the live list, so edits made through it change this query; any value other than
		/// Rows or Columns yields null.
		/// </summary>
		public List<MdxFactor> Axis(MdxAxis axis)
		{
			if (axis == MdxAxis.Rows)
				return Rows;
			if (axis == MdxAxis.Columns)
				return Columns;
			return null;
		}

		/// <summary>Deep copy.</summary>
		public MdxQuery Clone()
		{
			MdxQuery copy = new MdxQuery()
			{
				Cube = Cube,
				NonEmptyColumns = NonEmptyColumns,
				NonEmptyRows = NonEmptyRows,
				IgnoreBadTuplesColumns = IgnoreBadTuplesColumns,
				IgnoreBadTuplesRows = IgnoreBadTuplesRows,
				ColumnsProperties = ColumnsProperties,
				RowsProperties = RowsProperties
			};
			copy.WithClauses.AddRange(WithClauses);
			// Factors and headers are cloned one by one so that edits to the copy's slots do not
			// reach this query; WITH clauses are strings and are shared.
			copy.Columns.AddRange(Columns.Select(f => f.Clone()));
			copy.Rows.AddRange(Rows.Select(f => f.Clone()));
			copy.Headers.AddRange(Headers.Select(h => h.Clone()));
			return copy;
		}
	}
}
