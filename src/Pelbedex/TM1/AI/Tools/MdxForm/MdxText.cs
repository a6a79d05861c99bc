/*
 * Builds and takes apart MDX text by scanning characters, without a full parser. Builders escape
 * names and literals. Readers step over a bracketed name or quoted string as one unit through the
 * private scanners, so commas, dots, braces and parentheses inside a name never count as
 * structure.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Pelbedex.TM1.AI.Tools.MdxForm
{
	/// <summary>
	/// Low-level helpers shared by the form reader and writer. MDX names and string literals escape
	/// an embedded delimiter by doubling it -- "]]" inside [ ] and "''" inside '...'; splitting text
	/// into its top-level pieces skips anything inside those delimiters or inside parentheses/braces.
	/// </summary>
	public static class MdxText
	{
		/// <summary>Escape a name's interior for use between [ ] (double any "]").</summary>
		public static string Escape(string name)
		{
			return (name ?? string.Empty).Replace("]", "]]");
		}

		/// <summary>Wrap a name as a bracketed identifier, escaping any "]" inside.</summary>
		public static string Bracket(string name)
		{
			return "[" + Escape(name) + "]";
		}

		public static string Hierarchy(string dimension, string hierarchy)
		{
			// A null or empty hierarchy falls back to the dimension name: Hierarchy("Region",
			// null) gives "[Region].[Region]".
			return Bracket(dimension) + "." + Bracket(string.IsNullOrEmpty(hierarchy) ? dimension : hierarchy);
		}

		public static string Member(string dimension, string hierarchy, string element)
		{
			return Hierarchy(dimension, hierarchy) + "." + Bracket(element);
		}

		/// <summary>Strip the outer brackets from a bracketed identifier and undo "]]" escaping. Text that is not bracketed is returned trimmed, as-is.</summary>
		public static string Unbracket(string text)
		{
			string trimmed = (text ?? string.Empty).Trim();
			// Only bracketed text has "]]" undone: "[a]]b]" gives "a]b", while a bare name comes
			// back only trimmed.
			if (trimmed.Length >= 2 && trimmed[0] == '[' && trimmed[trimmed.Length - 1] == ']')
				return trimmed.Substring(1, trimmed.Length - 2).Replace("]]", "]");
			return trimmed;
		}

		/// <summary>Wrap text as a single-quoted MDX string literal, doubling any "'" inside.</summary>
		public static string QuoteString(string text)
		{
			return "'" + (text ?? string.Empty).Replace("'", "''") + "'";
		}

		/// <summary>
		/// Split text on a separator character, but only at the top level: separators inside
		/// [brackets], '...' strings, or parentheses/braces stay within their part. Each part is
		/// trimmed of surrounding whitespace.
		/// </summary>
		public static List<string> SplitTopLevel(string text, char separator)
		{
			List<string> parts = new List<string>();
			if (string.IsNullOrWhiteSpace(text))
				return parts;

			StringBuilder current = new StringBuilder();
			int depth = 0;
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				// A whole bracketed name is copied at once, so "[a,b]" is never split; i is set
				// one short of the end because the loop adds one.
				if (c == '[')
				{
					int end = ScanBracket(text, i);
					current.Append(text, i, end - i);
					i = end - 1;
					continue;
				}
				if (c == '\'' || c == '"')
				{
					int end = ScanString(text, i, c);
					current.Append(text, i, end - i);
					i = end - 1;
					continue;
				}
				if (c == '(' || c == '{')
					depth++;
				else if (c == ')' || c == '}')
					depth--;

				// Example: "{[A],[B]}, Tail({x}, 3)" split on ',' gives "{[A],[B]}" and "Tail({x},
				// 3)". Blank input gives an empty list, while a trailing separator gives a final
				// empty part.
				if (c == separator && depth == 0)
				{
					parts.Add(current.ToString().Trim());
					current.Clear();
				}
				else
				{
					current.Append(c);
				}
			}
			parts.Add(current.ToString().Trim());
			return parts;
		}

		/// <summary>
		/// Split a member expression into its bracketed identifiers, '.'-separated --
		/// [Dim].[Hier].[Elem] yields ["Dim","Hier","Elem"]. Returns null if the text is not a
		/// plain member path of two or three parts (functions, ranges, leading '&amp;', or any other shape).
		/// </summary>
		public static List<string> MemberParts(string text)
		{
			string t = (text ?? string.Empty).Trim();
			if (t.Length == 0 || t[0] != '[')
				return null;

			List<string> parts = new List<string>();
			// Each pass consumes one bracketed name, then requires either the end of the text or a
			// '.'; the loop increment then moves past the '.', so "[a]x" and "[a]..[b]" both give
			// null.
			for (int i = 0; i < t.Length; i++)
			{
				if (t[i] != '[')
					return null;
				int end = ScanBracket(t, i);
				if (end > t.Length || t[end - 1] != ']')
					return null;
				parts.Add(t.Substring(i + 1, end - i - 2).Replace("]]", "]"));
				i = end;
				if (i == t.Length)
					break;
				if (t[i] != '.')
					return null;
			}
			// A single bracketed name, or four or more parts, is not a member path.
			return (parts.Count == 2 || parts.Count == 3) ? parts : null;
		}

		/// <summary>Return the text inside a balanced outer {...} pair, or null if the text is not a single brace group.</summary>
		public static string InsideBraces(string text)
		{
			string t = (text ?? string.Empty).Trim();
			if (t.Length < 2 || t[0] != '{' || t[t.Length - 1] != '}')
				return null;
			// The opening brace must match the closing one at the very end.
			if (MatchingClose(t, 0) != t.Length - 1)
				return null;
			return t.Substring(1, t.Length - 2).Trim();
		}

		/// <summary>
		/// Return the top-level comma-split arguments of a function call such as "Tail({...}, 3)",
		/// matched case-insensitively against <paramref name="function"/>. Null if the text is not a
		/// call of that function with balanced parentheses.
		/// </summary>
		public static List<string> CallArgs(string text, string function)
		{
			string t = (text ?? string.Empty).Trim();
			if (!t.StartsWith(function, StringComparison.OrdinalIgnoreCase))
				return null;
			// Only whitespace may follow the prefix before "(", so text such as "FooBar(x)" is not
			// taken as a call of "Foo".
			int i = function.Length;
			while (i < t.Length && char.IsWhiteSpace(t[i]))
				i++;
			if (i >= t.Length || t[i] != '(' || t[t.Length - 1] != ')')
				return null;
			// The opening parenthesis must close on the last character, so "F(a) + G(b)" is
			// rejected as a call of F.
			if (MatchingClose(t, i) != t.Length - 1)
				return null;
			string inner = t.Substring(i + 1, t.Length - i - 2);
			return SplitTopLevel(inner, ',');
		}

		/// <summary>An axis slot's set expression as a braced set (idempotent for a single brace group).</summary>
		public static string Braced(string set)
		{
			string t = (set ?? string.Empty).Trim();
			// "[A].[B].[C]" becomes "{[A].[B].[C]}"; "{[x], [y]}" is returned unchanged; "{a} *
			// {b}" is wrapped again because it is not a single group.
			if (InsideBraces(t) == null)
				return "{" + t + "}";
			return t;
		}

		/// <summary>
		/// Returns the index just past the "]" that closes a name starting at start, treating "]]"
		/// as escaped text; an unterminated name runs to the end of the text.
		/// </summary>
		private static int ScanBracket(string t, int start)
		{
			int i = start + 1;
			while (i < t.Length)
			{
				if (t[i] == ']')
				{
					if (i + 1 < t.Length && t[i + 1] == ']')
						i += 2;
					else
						return i + 1;
				}
				else
				{
					i++;
				}
			}
			return t.Length;
		}

		private static int ScanString(string t, int start, char quote)
		{
			int i = start + 1;
			while (i < t.Length)
			{
				if (t[i] == quote)
				{
					if (i + 1 < t.Length && t[i + 1] == quote)
						i += 2;
					else
						return i + 1;
				}
				else
				{
					i++;
				}
			}
			return t.Length;
		}

		/// <summary>
		/// Returns the index that closes the group opened at open, or -1 if the group never closes;
		/// '(' and '{' share one depth counter, and either ')' or '}' ends a level.
		/// </summary>
		private static int MatchingClose(string t, int open)
		{
			int depth = 0;
			for (int i = open; i < t.Length; i++)
			{
				char c = t[i];
				if (c == '[')
				{
					i = ScanBracket(t, i) - 1;
				}
				else if (c == '\'' || c == '"')
				{
					i = ScanString(t, i, c) - 1;
				}
				else if (c == '{' || c == '(')
				{
					depth++;
				}
				else if (c == '}' || c == ')')
				{
					depth--;
					if (depth == 0)
						return i;
				}
			}
			return -1;
		}
	}
}
