/*
 * Edits the form's query on behalf of the assistant. ApplyLayoutAsync either swaps all axes or
 * exchanges two named members, and it replaces the query only when the edit reports no error.
 * BuildQueryAsync turns typed names into wrapped element names for one dimension. It first works
 * out which factor owns the first name, and it stops with a JSON choice payload, a suggestion
 * payload or a failure when the name does not settle on exactly one member. ResolveMdxAsync builds
 * the set text to insert: an explicit axis or element argument comes first, and otherwise it runs
 * BuildQueryAsync on the listed members and shapes them by the requested position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Pelbedex.TM1.API;
using Pelbedex.TM1.AI.Tools.Slice;
using Newtonsoft.Json.Linq;
using Tuple = System.Tuple;

namespace Pelbedex.TM1.AI.Tools.MdxForm {
	public static partial class MdxFormTools {
		internal static async Task<ActionOutcome> ApplyLayoutAsync(FormContext context, JObject args) {
			// The flag is set only when the argument is a JSON boolean true, so a missing value or
			// a string such as "true" means an exchange of two members.
			var swap = (args[Localization.Messages.SwapProperty()] as JValue)?.Value is true;
			var leftName = ResolveElementName(context, (string) args[Localization.Messages.SourceProperty()]);
			var rightName = ResolveElementName(context, (string) args[Localization.Messages.ToProperty()]);
			// The two names are required only for an exchange; when swap is set they are still
			// resolved but never used.
			if (!swap && (string.IsNullOrEmpty(leftName) || string.IsNullOrEmpty(rightName))) return WrapResult(ToolResult.Fail(Localization.Messages.SwapAxesRequires()));
			var query = context.Query;
			if (swap) {
				var all = MdxEdits.SwapAxes(query);
				return ReplaceQuery(context, all.Query, all.Summary);
			}
			// A member that is not found, or that sits on the headers axis, passes null element
			// text to Swap.
			var leftElement = MdxEdits.Locate(query, leftName, out var leftAxis, out var leftIndex) && leftAxis != MdxAxis.Headers ? await GetAxisTextAsync(context, leftAxis, leftIndex) : null;
			var rightElement = MdxEdits.Locate(query, rightName, out var rightAxis, out var rightIndex) && rightAxis != MdxAxis.Headers ? await GetAxisTextAsync(context, rightAxis, rightIndex) : null;
			var swapResult = MdxEdits.Swap(query, leftName, rightName, leftElement, rightElement);
			if (swapResult.Error != null) return WrapResult(ToolResult.Fail(swapResult.Error));
			// The summary comes from comparing the old query with the new one, starting from the
			// summary that Swap produced.
			var summary = await CompareQueriesAsync(context.Instance, query, swapResult.Query, swapResult.Summary);
			return ReplaceQuery(context, swapResult.Query, summary);
		}

		/// <summary>
		/// Result stays null on success, with DimensionName, SubsetName and ElementNames filled in.
		/// A non-null Result, even an Ok payload, tells the caller to stop and return it.
		/// </summary>
		private static async Task<DimensionLookupState> BuildQueryAsync(Instance instance, IList<MdxFactor> factors, IList<string> names, string locale) {
			var result = new DimensionLookupState();
			if (names.Count == 0 || string.IsNullOrWhiteSpace(names[0])) {
				result.Result = ToolResult.Fail(Localization.Messages.InsertMemberNoMember());
				return result;
			}
			var memberName = names[0].Trim();
			var resolvedName = StripDimensionPrefix(factors, memberName);
			var found = false;
			// When removing a dimension prefix changed the name, the full typed text is kept if
			// any factor holds it as written, and the stripped form is used only otherwise.
			if (resolvedName != memberName) {
				foreach (var factor in factors) if (await CheckFactorAsync(instance, factor, memberName)) {
					found = true;
					break;
				}
				if (!found) memberName = resolvedName;
			}
			var factorList = factors.ToList();
			// With several factors, two or more matches produce a choice payload and exactly one
			// match narrows the list. No match keeps every factor for the resolver below.
			if (factorList.Count > 1) {
				var matches = new List<MdxFactor>();
				foreach (var factor in factorList) if (await CheckFactorAsync(instance, factor, memberName)) matches.Add(factor);
				if (matches.Count > 1) {
					result.Result = ToolResult.Ok(BuildSetPayload(memberName, matches.Select(af => Tuple.Create(af.Dimension, af.Set)), locale).ToString(Newtonsoft.Json.Formatting.None));
					return result;
				}
				if (matches.Count == 1) factorList = matches;
			}
			var resolvedList = new List<System.Tuple<MdxFactor, AfColumnHelper.AxisResolveResult>>();
			JObject ambiguous = null;
			string error = null;
			// The first resolved target from each factor is collected. Only the first ambiguity
			// payload and the first error are remembered, and the ambiguity takes priority when
			// nothing resolves.
			foreach (var factor in factorList) {
				var axisResult = await AfColumnHelper.ResolveAxisTargetAsync(instance, factor.Dimension, factor.Hierarchy, MdxSetEditor.ListedElements(factor.Set) ?? new List<string>(), memberName, locale);
				if (axisResult.Target != null) resolvedList.Add(Tuple.Create(factor, axisResult));
				else if (axisResult.Ambiguous != null && ambiguous == null) ambiguous = axisResult.Ambiguous;
				else if (axisResult.Error != null && error == null) error = StripPrefix(axisResult.Error);
			}
			if (resolvedList.Count > 1) {
				result.Result = ToolResult.Ok(BuildSetPayload(memberName, resolvedList.Select(ah => Tuple.Create(ah.Item1.Dimension, PickAxisElement(ah.Item2.Target))), locale).ToString(Newtonsoft.Json.Formatting.None));
				return result;
			}
			if (resolvedList.Count == 0) {
				if (ambiguous != null) {
					result.Result = ToolResult.Ok(ambiguous.ToString(Newtonsoft.Json.Formatting.None));
					return result;
				}
				var suggestions = await ResolveAxesAsync(instance, factorList, memberName);
				// The resolver's own error is shown only when a single factor was tried. Otherwise
				// the not-found message lists every dimension that was searched.
				result.Result = suggestions.Count > 0 ? ToolResult.Ok(BuildNamedPayload(memberName, suggestions, locale).ToString(Newtonsoft.Json.Formatting.None)) : ToolResult.Fail(factorList.Count == 1 && error != null ? error : Localization.Messages.InsertMemberNotFoundPrefix() + memberName + Localization.Messages.InsertMemberNotFoundMid() + string.Join(Localization.Messages.FormulaListSeparator(), factorList.Select(ak => ak.Dimension)) + Localization.Messages.InsertMemberNotFoundSuffix());
				return result;
			}
			// The first resolved factor fixes the dimension for every later name, so the remaining
			// names are looked up only in that dimension and hierarchy.
			result.DimensionName = resolvedList[0].Item1.Dimension;
			result.SubsetName = resolvedList[0].Item1.Hierarchy;
			result.ElementNames().Add(WrapMessage(resolvedList[0].Item2.Target));
			var dimensionFactor = resolvedList[0].Item1;
			// Blank entries are skipped. The first name that cannot be resolved ends the loop with
			// a Result set, and the names already added stay in the state.
			for (var index = 1; index < names.Count; index++) {
				if (string.IsNullOrWhiteSpace(names[index])) continue;
				var axisResult = await AfColumnHelper.ResolveAxisTargetAsync(instance, dimensionFactor.Dimension, dimensionFactor.Hierarchy, MdxSetEditor.ListedElements(dimensionFactor.Set) ?? new List<string>(), names[index].Trim(), locale);
				if (axisResult.Target != null) {
					result.ElementNames().Add(WrapMessage(axisResult.Target));
					continue;
				}
				if (axisResult.Ambiguous != null) {
					result.Result = ToolResult.Ok(axisResult.Ambiguous.ToString(Newtonsoft.Json.Formatting.None));
					return result;
				}
				var suggestions = await ResolveAxesAsync(instance, new List<MdxFactor> { dimensionFactor }, names[index].Trim());
				// If the stripped resolver error is null, a generic not-found message naming this
				// dimension is used instead.
				result.Result = suggestions.Count > 0 ? ToolResult.Ok(BuildNamedPayload(names[index].Trim(), suggestions, locale).ToString(Newtonsoft.Json.Formatting.None)) : ToolResult.Fail(StripPrefix(axisResult.Error) ?? Localization.Messages.InsertMemberNotFoundPrefix() + names[index] + Localization.Messages.InsertMemberNotFoundInDimension() + dimensionFactor.Dimension + Localization.Messages.InsertMemberNotFoundSuffix());
				return result;
			}
			return result;
		}

		/// <summary>
		/// Returns the set text to insert, or null after storing a failure or payload in
		/// build.Result.
		/// </summary>
		private static async Task<string> ResolveMdxAsync(Instance instance, string dimension, string hierarchy, JObject args, BuildResult build) {
			var axis = (string) args[Localization.Messages.InsertMemberAxis()];
			// An explicit axis argument overrides every other argument and is only trimmed.
			if (!string.IsNullOrWhiteSpace(axis)) return axis.Trim();
			var element = (string) args[Localization.Messages.InsertMemberElement()];
			if (!string.IsNullOrWhiteSpace(element)) return Localization.Messages.InsertMemberSetOpen() + MdxText.Hierarchy(dimension, hierarchy) + Localization.Messages.InsertMemberInsertOpen() + MdxText.QuoteString(element.Trim()) + Localization.Messages.InsertMemberInsertClose();
			// The position defaults to last and is compared in lowercase.
			var position = ((string) args[Localization.Messages.InsertMemberPosition()] ?? Localization.Messages.PositionLast()).Trim().ToLowerInvariant();
			var elements = ToStringList(args[Localization.Messages.InsertMemberCloned()]);
			// With no cloned members, only first or last can go ahead, and they produce a set
			// expression built around the hierarchy alone. Every other position needs sibling
			// members and fails.
			if (elements.Count == 0) {
				if (position == Localization.Messages.PositionLast() || position == Localization.Messages.PositionFirst()) return Localization.Messages.InsertMemberCloseCurrentOpen() + MdxText.Hierarchy(dimension, hierarchy) + Localization.Messages.InsertMemberCloseCurrentClose();
				build.Result = ToolResult.Fail(Localization.Messages.InsertMemberSiblingPrefix() + dimension + Localization.Messages.InsertMemberSiblingSuffix());
				return null;
			}
			// The lookup searches the whole hierarchy through the all-members set, and it always
			// uses the default locale rather than one supplied by the caller.
			var lookup = await BuildQueryAsync(instance, new List<MdxFactor> { new MdxFactor { Dimension = dimension, Hierarchy = hierarchy, Set = Localization.Messages.AllSet() } }, elements, Localization.Messages.DefaultLocale());
			if (lookup.Result != null) {
				build.Result = lookup.Result;
				return null;
			}
			var names = lookup.ElementNames().Select(nm => BuildMemberName(dimension, hierarchy, nm)).ToList();
			// Between, after, before and first each decorate every member name with their own
			// marker helper inside braces. Any other position, including last, lists the raw
			// element names through MdxTm1.ListSetAsync instead.
			return position == Localization.Messages.PositionBetween() ? Localization.Messages.SetBraceOpen() + string.Join(Localization.Messages.FormulaListSeparator(), names.Select(AppendMarker)) + Localization.Messages.SetBraceClose() :
				position == Localization.Messages.PositionAfter() ? Localization.Messages.SetBraceOpen() + string.Join(Localization.Messages.FormulaListSeparator(), names.Select(WrapInMarkers)) + Localization.Messages.SetBraceClose() :
				position == Localization.Messages.PositionBefore() ? Localization.Messages.SetBraceOpen() + string.Join(Localization.Messages.FormulaListSeparator(), names.Select(WrapInAltMarkers)) + Localization.Messages.SetBraceClose() :
				position == Localization.Messages.PositionFirst() ? Localization.Messages.SetBraceOpen() + string.Join(Localization.Messages.FormulaListSeparator(), names.Select(PrefixWithMarker)) + Localization.Messages.SetBraceClose() :
				await MdxTm1.ListSetAsync(instance, dimension, hierarchy, lookup.ElementNames());
		}
	}
}
