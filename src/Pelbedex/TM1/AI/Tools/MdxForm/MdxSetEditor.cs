/*
 * Rewrites one axis Set string when members of one hierarchy are added or removed. A two-argument
 * TM1SubsetTail call, bare or alone in braces, has its second argument treated as an exclusion
 * list. Other brace groups are edited part by part, and any other expression is wrapped. Members
 * are matched by SameName on dimension and element, ignoring case and hierarchy.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelbedex.TM1.AI.Tools.MdxForm
{
	/// <summary>
	/// Structured edits of an axis set expression. A braced list of plain members is edited in
	/// place; a two-argument set call keeps its list of excluded members up to date; anything else
	/// is extended with the added members or wrapped in an exclusion of the removed ones.
	/// </summary>
	public static class MdxSetEditor
	{
		/// <summary>
		/// Add members of one hierarchy to a set expression. Members the set excludes through a
		/// two-argument set call are taken out of that exclusion list first. <paramref name="order"/>,
		/// when given, is the explicit member order of that hierarchy: in a braced list of plain members,
		/// a new member with a position in it is inserted before the first existing member that lies
		/// after it; any other new member is appended.
		/// </summary>
		public static string AddMembers(
			string set,
			string dimension,
			string hierarchy,
			IList<string> elements,
			IList<string> order)
		{
			set = (set ?? string.Empty).Trim();
			List<string> newMembers = elements
				.Where(e => !string.IsNullOrEmpty(e))
				.ToList();

			List<string> call = ParseSetCall(set);
			if (call != null)
			{
				// The second argument may be braced or bare; either way its top-level entries form
				// the current exclusion list.
				List<string> excluded = MdxText.SplitTopLevel(MdxText.InsideBraces(call[1]) ?? call[1], ',');
				List<string> restored = newMembers.Where(e => excluded.Any(p => SameName(p, dimension, e))).ToList();
				if (restored.Count > 0)
				{
					excluded = excluded.Where(p => !restored.Any(e => SameName(p, dimension, e))).ToList();
					// If every exclusion is restored, the call collapses to its first argument;
					// otherwise it is rewritten as Except with the remaining exclusions. Restored
					// members are not added again below.
					set = excluded.Count == 0 ? call[0] : "Except(" + call[0] + ", {" + string.Join(", ", excluded) + "})";
					newMembers = newMembers.Where(e => !restored.Contains(e)).ToList();
				}
			}

			if (newMembers.Count == 0)
				return set;

			string inner = MdxText.InsideBraces(set);
			bool braced = inner != null && ParseSetCall(set) == null;
			if (!braced)
				return "{" + (set.Length == 0 ? string.Empty : set + ", ") + string.Join(", ", newMembers.Select(e => MdxText.Member(dimension, hierarchy, e))) + "}";

			List<string> parts = MdxText.SplitTopLevel(inner, ',');
			// The order is used only when every existing part is a plain member path; otherwise
			// new members are appended.
			bool identityOrder = parts.All(p => MdxText.MemberParts(p) != null);
			Dictionary<string, int> positions = order == null ? null : IndexByName(order);

			bool anyAdded = false;
			foreach (string newMember in newMembers)
				if (!parts.Any(part => SameName(part, dimension, newMember)))
				{
					anyAdded = true;
					string element = MdxText.Member(dimension, hierarchy, newMember);
					// Insert before the first existing member that follows it in the order; otherwise append.
					int position;
					// Example: with order A, B, C, D and parts A, D, adding C (position 2) inserts
					// it before D, the first part whose position exceeds 2, giving A, C, D.
					int insertAt = identityOrder && positions != null && positions.TryGetValue(newMember, out position) ? IndexBefore(parts, dimension, positions, position) : parts.Count;
					parts.Insert(insertAt, element);
				}
			if (!anyAdded)
				return set;
			return "{" + string.Join(", ", parts) + "}";
		}

		/// <summary>
		/// Remove members of one hierarchy from a set expression. <paramref name="notListed"/>
		/// receives those that could not be found in a set made only of plain member paths.
		/// </summary>
		public static string RemoveMembers(
			string set,
			string dimension,
			string hierarchy,
			IList<string> elements,
			out List<string> notListed)
		{
			notListed = new List<string>();
			string set2 = (set ?? string.Empty).Trim();
			List<string> toRemove = elements
				.Where(e => !string.IsNullOrEmpty(e))
				.ToList();

			List<string> call = ParseSetCall(set2);
			if (call != null)
			{
				// Every element not already excluded is appended, and the result is always written
				// as Except over the first argument.
				List<string> list = new List<string>(MdxText.SplitTopLevel(MdxText.InsideBraces(call[1]) ?? call[1], ','));
				foreach (string element in toRemove)
					if (!list.Any(p => SameName(p, dimension, element)))
						list.Add(MdxText.Member(dimension, hierarchy, element));
				return "Except(" + call[0] + ", {" + string.Join(", ", list) + "})";
			}

			string inner = MdxText.InsideBraces(set2);
			if (inner == null)
				return "Except(" + MdxText.Braced(set2) + ", {" + string.Join(", ", toRemove.Select(e => MdxText.Member(dimension, hierarchy, e))) + "})";

			List<string> parts = MdxText.SplitTopLevel(inner, ',');
			List<string> foundNot = new List<string>();
			foreach (string element in toRemove)
			{
				int before = parts.Count;
				parts = parts.Where(p => !SameName(p, dimension, element)).ToList();
				// If the count did not drop, the element was not listed; every listing of a
				// matching element is removed at once.
				if (parts.Count == before)
					foundNot.Add(element);
			}
			string result = "{" + string.Join(", ", parts) + "}";
			if (foundNot.Count == 0)
				return result;
			// If the list holds only plain paths, a missing member cannot be in the set and is
			// only reported; otherwise a function part might yield it, so it is excluded through
			// Except.
			if (parts.All(p => MdxText.MemberParts(p) != null))
			{
				notListed = foundNot;
				return result;
			}
			return "Except(" + result + ", {" + string.Join(", ", foundNot.Select(e => MdxText.Member(dimension, hierarchy, e))) + "})";
		}

		/// <summary>Element names of a set expression made of plain member paths, or null for function-based sets.</summary>
		public static List<string> ListedElements(string set)
		{
			// A lone member path gives a one-name list; any braced part that is not a plain path
			// makes the result null.
			List<string> single = MdxText.MemberParts(set);
			if (single != null)
				return new List<string>() { ElementName(single) };

			string inner = MdxText.InsideBraces(set);
			if (inner == null)
				return null;
			List<string> elements = new List<string>();
			foreach (string part in MdxText.SplitTopLevel(inner, ','))
			{
				List<string> parts = MdxText.MemberParts(part);
				if (parts == null)
					return null;
				elements.Add(ElementName(parts));
			}
			return elements;
		}

		private static string ElementName(List<string> parts)
		{
			string name = parts[parts.Count - 1];
			// Only the text after the last '^' is used, so "[D].[H].[x^y]" gives "y".
			int sep = name.LastIndexOf('^');
			return sep < 0 ? name : name.Substring(sep + 1);
		}

		/// <summary>
		/// The two arguments of a two-argument set call, Name(set, {members}), also when the call
		/// stands alone inside braces. Null for anything else.
		/// </summary>
		private static List<string> ParseSetCall(string text)
		{
			List<string> args = MdxText.CallArgs(text, "TM1SubsetTail");
			if (args == null)
			{
				string inner = MdxText.InsideBraces(text);
				if (inner != null && MdxText.SplitTopLevel(inner, ',').Count == 1)
					args = MdxText.CallArgs(inner, "TM1SubsetTail");
			}
			return args != null && args.Count == 2 ? args : null;
		}

		private static bool SameName(string part, string dimension, string name)
		{
			List<string> parts = MdxText.MemberParts(part);
			return parts != null && string.Equals(parts[0], dimension, StringComparison.OrdinalIgnoreCase) && string.Equals(ElementName(parts), name, StringComparison.OrdinalIgnoreCase);
		}

		private static Dictionary<string, int> IndexByName(IList<string> names)
		{
			// For a duplicated name the first position wins, null names are skipped, and lookups
			// ignore case.
			Dictionary<string, int> positions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			for (int i = 0; i < names.Count; i++)
				if (names[i] != null && !positions.ContainsKey(names[i]))
					positions[names[i]] = i;
			return positions;
		}

		private static int IndexBefore(List<string> parts, string dimension, Dictionary<string, int> positions, int index)
		{
			for (int i = 0; i < parts.Count; i++)
			{
				int partIndex;
				List<string> partParts = MdxText.MemberParts(parts[i]);
				if (partParts != null && positions.TryGetValue(ElementName(partParts), out partIndex) && partIndex > index)
					return i;
			}
			return parts.Count;
		}
	}
}
