/*
 * Serialises an MdxQuery as one line of MDX. The output is the optional WITH text, then each axis
 * as its factor sets joined by " * " with its flags and filtered DIMENSION PROPERTIES, then FROM
 * and the WHERE tuple. WriteSelect and WriteWhere can be used separately, and Write concatenates
 * them.
 */
using System.Linq;
using System.Text;

namespace Pelbedex.TM1.AI.Tools.MdxForm
{
	/// <summary>Writes an <see cref="MdxQuery"/> back to MDX text.</summary>
	public static class MdxWriter
	{
		/// <summary>Full query text: optional WITH clauses, the SELECT axes, and the SELECT command's FROM + WHERE.</summary>
		public static string Write(MdxQuery query)
		{
			return WriteSelect(query) + WriteWhere(query);
		}

		/// <summary>Everything up to and including the cube name.</summary>
		public static string WriteSelect(MdxQuery query)
		{
			StringBuilder sb = new StringBuilder();

			if (query.WithClauses.Count > 0)
				sb.Append("WITH ").Append(string.Join(" ", query.WithClauses)).Append(' ');

			sb.Append("SELECT ");
			AppendAxis(sb, query.Columns, query.NonEmptyColumns, query.IgnoreBadTuplesColumns, query.ColumnsProperties);
			sb.Append(" ON COLUMNS, ");
			AppendAxis(sb, query.Rows, query.NonEmptyRows, query.IgnoreBadTuplesRows, query.RowsProperties);
			sb.Append(" ON ROWS FROM ").Append(MdxText.Bracket(query.Cube));
			return sb.ToString();
		}

		/// <summary>The WHERE clause, or "" when there are no headers.</summary>
		public static string WriteWhere(MdxQuery query)
		{
			if (query.Headers.Count == 0)
				return string.Empty;
			// Each header becomes one entry of a single tuple, for example " WHERE
			// ([Region].[Region].[North], [Version].[Version].[Actual])".
			return " WHERE (" + string.Join(", ", query.Headers.Select(HeaderMember)) + ")";
		}

		/// <summary>A header's member expression: the element path, or its opaque clause verbatim.</summary>
		public static string HeaderMember(MdxHeader header)
		{
			if (string.IsNullOrEmpty(header.Clause))
				return MdxText.Member(header.Dimension, header.Hierarchy, header.Element);
			return header.Clause;
		}

		private static void AppendAxis(StringBuilder sb, System.Collections.Generic.List<MdxFactor> factors, bool nonEmpty, bool ignoreBadTuples, string properties)
		{
			// When both flags are set, IGNORE_BAD_TUPLES is written before NON EMPTY.
			if (ignoreBadTuples)
				sb.Append("IGNORE_BAD_TUPLES ");
			if (nonEmpty)
				sb.Append("NON EMPTY ");

			// Each factor set is put in braces before the crossjoin, so a bare member path is
			// written as a set.
			sb.Append(string.Join(" * ", factors.Select(f => MdxText.Braced(f.Set))));

			string propertiesText = PropertiesFor(properties, factors);
			if (propertiesText.Length > 0)
				sb.Append(" DIMENSION PROPERTIES ").Append(propertiesText);
		}

		/// <summary>The subset of a DIMENSION PROPERTIES comma list that targets one of the given dimensions.</summary>
		public static string PropertiesFor(string properties, System.Collections.Generic.List<MdxFactor> factors)
		{
			if (string.IsNullOrWhiteSpace(properties))
				return string.Empty;
			// An entry is kept only if it parses as a two- or three-part member path whose first
			// part names one of this axis's dimensions, ignoring case. With "[Region].[Code],
			// [Year].[Code]" and only a Region factor, just "[Region].[Code]" remains; entries of
			// any other shape are dropped.
			System.Collections.Generic.IEnumerable<string> matched = MdxText.SplitTopLevel(properties, ',')
				.Where(p =>
				{
					System.Collections.Generic.List<string> parts = MdxText.MemberParts(p);
					return parts != null && factors.Any(f => string.Equals(f.Dimension, parts[0], System.StringComparison.OrdinalIgnoreCase));
				});
			return string.Join(", ", matched);
		}
	}
}
