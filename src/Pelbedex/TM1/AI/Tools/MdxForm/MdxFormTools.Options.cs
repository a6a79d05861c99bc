/*
 * Edits the query behind a report form and its sheet settings. SetFormOptionsAsync changes
 * empty-row and empty-column suppression, header display and write-back. It checks a changed query
 * with MdxTm1.CheckAsync, runs formState.Run through AfColumnHelper.OnMacro, and finishes with
 * UpdateSinkAsync. The Apply helpers work on a FormContext's MdxQuery: they add or remove
 * elements, move a dimension between axes, or set or clear a header filter. They resolve names
 * through BuildQueryAsync, pass a changed query to ReplaceQuery, and return failures or no-op
 * notes through WrapResult or WrapMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Pelbedex.TM1.AI.Tools.Slice;
using Pelbedex.TM1.API;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Tools.MdxForm
{
	static public partial class MdxFormTools
	{
		/// <summary>
		/// Each of the four settings is optional; a null flag means that setting is left as it is.
		/// </summary>
		static public async Task<ToolResult> SetFormOptionsAsync(JObject args)
		{
			FormValidationState formState = new FormValidationState();
			bool? nonEmptyRows = ToNullableBool(args[Localization.Messages.tx()]);
			bool? nonEmptyColumns = ToNullableBool(args[Localization.Messages.tY()]);
			formState.ApplyFlag = ToNullableBool(args[Localization.Messages.we()]);
			formState.ExtraFlag = ToNullableBool(args[Localization.Messages.wF()]);
			// If all four flags are absent, the call fails before any form context is created.
			if (!nonEmptyRows.HasValue && !nonEmptyColumns.HasValue && !formState.ApplyFlag.HasValue && !formState.ExtraFlag.HasValue)
				return ToolResult.Fail(Localization.Messages.wf());

			// The write-back flag alone does not count here, because it never needs the query
			// edited.
			bool hasAnyChange = nonEmptyRows.HasValue || nonEmptyColumns.HasValue || formState.ExtraFlag.HasValue;
			formState.Selection = await CreateContextAsync(hasAnyChange);
			if (formState.Selection.Error != null)
				return ToolResult.Fail(formState.Selection.Error);

			formState.Ref = formState.Selection.FormRef;
			List<string> changeParts = new List<string>();
			List<string> aliases = new List<string>();
			formState.Query = null;
			if (hasAnyChange)
			{
				// Suppression edits are made on the result of Clone(), and formState.Query is what
				// MdxWriter.Write turns into MDX later.
				formState.Query = formState.Selection.Query().Clone();
				if (nonEmptyRows.HasValue)
				{
					string rowsText = nonEmptyRows.Value ? Localization.Messages.tz() : Localization.Messages.tZ();
					(formState.Query.NonEmptyRows != nonEmptyRows.Value ? changeParts : aliases).Add(rowsText);
					formState.Query.NonEmptyRows = nonEmptyRows.Value;
				}
				if (nonEmptyColumns.HasValue)
				{
					string columnsText = nonEmptyColumns.Value ? Localization.Messages.Ua() : Localization.Messages.UA();
					(formState.Query.NonEmptyColumns != nonEmptyColumns.Value ? changeParts : aliases).Add(columnsText);
					formState.Query.NonEmptyColumns = nonEmptyColumns.Value;
				}
			}
			// This is read before the header and write-back entries are added, so it reflects only
			// suppression changes.
			bool queryChanged = changeParts.Count > 0;
			bool headersChanged = formState.ExtraFlag.HasValue && !(formState.ExtraFlag.Value == formState.Ref.HeadersOnSheet);
			if (formState.ExtraFlag.HasValue)
				(headersChanged ? changeParts : aliases).Add(formState.ExtraFlag.Value ? Localization.Messages.wh() : Localization.Messages.wH());
			if (formState.ApplyFlag.HasValue)
				(formState.ApplyFlag.Value != formState.Ref.WriteBack ? changeParts : aliases).Add(formState.ApplyFlag.Value ? Localization.Messages.wg() : Localization.Messages.wG());

			// If nothing differs from the current settings, the call returns success listing the
			// settings already in place, with no server check and no macro run.
			if (changeParts.Count == 0)
				return ToolResult.Ok(Localization.Messages.aoh() + formState.Ref.Id + Localization.Messages.aoI() + string.Join(Localization.Messages.CX(), aliases) + Localization.Messages.Io());

			// When only write-back changed, Query is cleared, so formState.Run gets a null Query
			// and the final MDX falls back to Ref.Mdx.
			if (!queryChanged && !headersChanged)
				formState.Query = null;
			MdxCheckResult checkResult = null;
			// Only a changed query is checked against the server; a shape error stops the call
			// before formState.Run executes.
			if (queryChanged)
			{
				checkResult = await MdxTm1.CheckAsync(formState.Selection.Instance, MdxWriter.Write(formState.Query));
				string shapeError = MdxTm1.ShapeError(checkResult);
				if (shapeError != null)
					return ToolResult.Fail(shapeError);
			}

			// The single slot of this array is what UpdateSinkAsync receives once the macro has
			// run.
			formState.Snapshots = new SinkSnapshot[1];
			string macroError = await AfColumnHelper.OnMacro<string>(new Func<string>(formState.Run));
			if (macroError != null)
				return ToolResult.Fail(macroError);

			string mdx = formState.Query != null ? MdxWriter.Write(formState.Query) : formState.Ref.Mdx;
			// Validation uses the requested write-back setting, or the form's current one if none
			// was given.
			string validation = GetValidationMessage(mdx, formState.ApplyFlag ?? formState.Ref.WriteBack);
			string summary = Localization.Messages.aob() + formState.Ref.Id + Localization.Messages.cd()
				+ string.Join(Localization.Messages.CX(), changeParts) + Localization.Messages.Io() + (aliases.Count > 0 ? Localization.Messages.aoi()
					+ string.Join(Localization.Messages.CX(), aliases) + Localization.Messages.Io() : Localization.Messages.Z()) + Localization.Messages.wi();

			// checkResult stays null when the suppression settings did not change.
			return await UpdateSinkAsync(formState.Ref, formState.Snapshots[0], summary + validation, checkResult);
		}

		/// <summary>
		/// Adds elements when isAdding is true and removes them otherwise, always within one
		/// dimension on rows or columns.
		/// </summary>
		internal static async Task<ActionOutcome> ApplyOptionsAsync(FormContext context, JObject args, bool isAdding)
		{
			DimensionMatcher matcher = new DimensionMatcher();
			List<string> requestedNames = ToStringList(args[Localization.Messages.qD()]);
			string dimensionName = ResolveElementName(context, (string)args[Localization.Messages.wc()]);
			if (requestedNames.Count == 0)
				return WrapResult(ToolResult.Fail(Localization.Messages.aoJ()));

			Instance instance = context.Instance;
			MdxQuery query = context.Query;
			string verb = isAdding ? Localization.Messages.WL() : Localization.Messages.WN();
			// Column factors come before row factors, so when no dimension is named, the first
			// matching column dimension wins over a row dimension.
			List<MdxFactor> factors = query.Columns.Concat(query.Rows).ToList();
			if (!string.IsNullOrEmpty(dimensionName))
			{
				// A named dimension must sit on rows or columns; otherwise the same edit is run
				// only to return the error it reports.
				if (!MdxEdits.Locate(query, dimensionName, out MdxAxis axis, out int index) || axis == MdxAxis.Headers)
					return WrapResult(ToolResult.Fail((isAdding ? MdxEdits.AddElements(query, dimensionName, requestedNames, null) : MdxEdits.RemoveElements(query, dimensionName, requestedNames)).Error));
				factors = new List<MdxFactor> { query.Axis(axis)[index] };
			}

			// BuildQueryAsync resolves the names within the candidate factors; a non-null Result
			// is returned as is.
			matcher.State = await BuildQueryAsync(instance, factors, requestedNames, verb);
			if (matcher.State.Result != null)
				return WrapResult(matcher.State.Result);

			MdxFactor factor = factors.First(matcher.MatchesDimension);
			List<string> listedElements = MdxSetEditor.ListedElements(factor.Set);
			List<string> elementNames = matcher.State.Elements();
			// A null list means the set is not a plain element list, so each element's membership
			// is asked of the server.
			if (listedElements == null)
			{
				List<string> missingElements = new List<string>();
				foreach (string element in elementNames)
				{
					bool? contained = await MdxTm1.SetContainsAsync(instance, factor.Set, MdxText.Member(factor.Dimension, factor.Hierarchy, element));
					// When adding, elements found in the set are dropped, and elements whose
					// membership is unknown are kept. When removing, an element the server reports
					// as absent fails the whole call. For example, adding A (present) and B
					// (absent) adds only B.
					bool keep = isAdding ? !contained.GetValueOrDefault() : contained != false;
					if (keep)
						missingElements.Add(element);
					else if (!isAdding)
						return WrapResult(ToolResult.Fail(element + Localization.Messages.aoj() + factor.Dimension + Localization.Messages.Io()));
				}
				// Nothing is left to change, so a message is returned without editing the query.
				if (missingElements.Count == 0)
					return WrapMessage(string.Join(Localization.Messages.CX(), elementNames) + Localization.Messages.aoK() + factor.Dimension + Localization.Messages.aok()
						+ factor.Set + Localization.Messages.aoL() + factor.Dimension + Localization.Messages.aol());
				elementNames = missingElements;
			}

			MdxEditResult editResult;
			if (isAdding)
			{
				// Hierarchy order is fetched only for plain-list sets, where AddElements can use
				// it to place the new elements.
				List<string> hierarchyOrder = listedElements != null ? await MdxTm1.HierarchyOrderAsync(instance, factor.Dimension, factor.Hierarchy) : null;
				editResult = MdxEdits.AddElements(query, factor.Dimension, elementNames, hierarchyOrder);
			}
			else
				editResult = MdxEdits.RemoveElements(query, factor.Dimension, elementNames);
			if (editResult.Error != null)
				return WrapResult(ToolResult.Fail(editResult.Error));
			// An edit that changes nothing returns a message and leaves the form's query in place.
			if (!editResult.Changed)
				return WrapMessage(editResult.Summary + Localization.Messages.aoM());
			return ReplaceQuery(context, editResult.Query, editResult.Summary);
		}

		/// <summary>
		/// Moves one dimension to rows, columns or headers, optionally limiting it to the named
		/// elements.
		/// </summary>
		internal static async Task<ActionOutcome> ApplyTitleAsync(FormContext context, JObject args)
		{
			string dimensionName = ResolveElementName(context, (string)args[Localization.Messages.wc()]);
			// The axis is matched after trimming and lowercasing, so spacing and case do not
			// matter; any other value fails.
			string axisText = ((string)args[Localization.Messages.UJ()] ?? Localization.Messages.Z()).Trim().ToLowerInvariant();
			List<string> requestedNames = ToStringList(args[Localization.Messages.qD()]);
			if (string.IsNullOrEmpty(dimensionName))
				return WrapResult(ToolResult.Fail(Localization.Messages.aom()));

			MdxAxis requestedAxis;
			if (axisText == Localization.Messages.Uw())
				requestedAxis = MdxAxis.Rows;
			else if (axisText == Localization.Messages.Vf())
				requestedAxis = MdxAxis.Columns;
			else if (axisText == Localization.Messages.UK())
				requestedAxis = MdxAxis.Headers;
			else
				return WrapResult(ToolResult.Fail(Localization.Messages.aoN()));

			Instance instance = context.Instance;
			MdxQuery query = context.Query;
			// headerIndex is the dimension's position on whichever axis it was found on, not only
			// on headers.
			bool found = MdxEdits.Locate(query, dimensionName, out MdxAxis locatedAxis, out int headerIndex);
			string dimension, hierarchy, set;
			if (found)
			{
				// A header carries no set of its own, so the pY() set is used; a dimension on rows
				// or columns keeps its current set.
				if (locatedAxis == MdxAxis.Headers)
				{
					dimension = query.Headers[headerIndex].Dimension;
					hierarchy = query.Headers[headerIndex].Hierarchy;
					set = Localization.Messages.pY();
				}
				else
				{
					MdxFactor current = query.Axis(locatedAxis)[headerIndex];
					dimension = current.Dimension;
					hierarchy = current.Hierarchy;
					set = current.Set;
				}
			}
			else
			{
				// A dimension that is not on the form is looked up in the cube, and its hierarchy
				// is assumed to have the same name.
				dimension = FindCubeDimension(instance, query.Cube, dimensionName);
				if (dimension == null)
					return WrapResult(ToolResult.Fail(dimensionName + Localization.Messages.aon() + query.Cube + Localization.Messages.Io()));
				hierarchy = dimension;
				set = Localization.Messages.pY();
			}

			List<string> elements = new List<string>();
			if (requestedNames.Count > 0)
			{
				DimensionLookupState lookup = await BuildQueryAsync(instance, new List<MdxFactor> { new MdxFactor { Dimension = dimension, Hierarchy = hierarchy, Set = set } }, requestedNames, Localization.Messages.WQ());
				if (lookup.Result != null)
					return WrapResult(lookup.Result);
				elements = lookup.Elements();
			}

			// The current axis text is fetched only for a dimension already on rows or columns.
			string axisMember = found && locatedAxis != MdxAxis.Headers ? await GetAxisTextAsync(context, locatedAxis, headerIndex) : null;
			MdxEditResult editResult = MdxEdits.Move(query, dimension, hierarchy, requestedAxis, elements, axisMember);
			if (editResult.Error != null)
				return WrapResult(ToolResult.Fail(editResult.Error));
			// If the moved dimension's set is exactly the plain list ListSet would build, it is
			// replaced by the set built by the server.
			if (elements.Count > 0 && MdxEdits.Locate(editResult.Query, dimension, out MdxAxis movedAxis, out int movedIndex) && movedAxis != MdxAxis.Headers)
			{
				MdxFactor factor = editResult.Query.Axis(movedAxis)[movedIndex];
				if (factor.Set == MdxEdits.ListSet(dimension, hierarchy, elements))
					factor.Set = await MdxTm1.ListSetAsync(instance, dimension, hierarchy, elements);
			}
			// The summary comes from comparing the old and new queries.
			string summary = await CompareQueriesAsync(instance, query, editResult.Query, editResult.Summary);
			return ReplaceQuery(context, editResult.Query, summary);
		}

		/// <summary>
		/// Sets a header filter to one element, or removes a header when the remove argument is a
		/// JSON boolean true.
		/// </summary>
		internal static async Task<ActionOutcome> ApplyFiltersAsync(FormContext context, JObject args)
		{
			string elementName = (string)args[Localization.Messages.RW()];
			string dimensionName = ResolveElementName(context, (string)args[Localization.Messages.wc()]);
			// Only a real boolean true counts; a string such as "true" leaves remove false.
			bool remove = args[Localization.Messages.aLT()] != null && args[Localization.Messages.aLT()].Type == JTokenType.Boolean && (bool)args[Localization.Messages.aLT()];
			Instance instance = context.Instance;
			MdxQuery query = context.Query;
			if (remove)
			{
				if (string.IsNullOrEmpty(dimensionName))
					return WrapResult(ToolResult.Fail(Localization.Messages.aoO()));
				MdxEditResult removal = MdxEdits.RemoveHeader(query, dimensionName);
				return removal.Error != null ? WrapResult(ToolResult.Fail(removal.Error)) : ReplaceQuery(context, removal.Query, removal.Summary);
			}

			if (string.IsNullOrWhiteSpace(elementName))
				return WrapResult(ToolResult.Fail(Localization.Messages.aoo()));
			List<MdxFactor> factors;
			if (!string.IsNullOrEmpty(dimensionName))
			{
				if (MdxEdits.Locate(query, dimensionName, out MdxAxis axis, out int index))
				{
					// A dimension on rows or columns cannot be filtered here, so the call fails
					// with the error SetHeader reports.
					if (axis != MdxAxis.Headers)
						return WrapResult(ToolResult.Fail(MdxEdits.SetHeader(query, dimensionName, null, elementName).Error));
					factors = new List<MdxFactor> { ToFactor(query.Headers[index]) };
				}
				else
				{
					string dimension = FindCubeDimension(instance, query.Cube, dimensionName);
					if (dimension == null)
						return WrapResult(ToolResult.Fail(dimensionName + Localization.Messages.aon() + query.Cube + Localization.Messages.Io()));
					factors = new List<MdxFactor> { new MdxFactor { Dimension = dimension, Hierarchy = dimension, Set = Localization.Messages.pY() } };
				}
			}
			else
			{
				// With no dimension named, the element is searched for across all headers, and a
				// form without headers fails.
				if (query.Headers.Count == 0)
					return WrapResult(ToolResult.Fail(Localization.Messages.aoP()));
				factors = query.Headers.Select(new Func<MdxHeader, MdxFactor>(ToFactor)).ToList();
			}

			DimensionLookupState lookup = await BuildQueryAsync(instance, factors, new List<string> { elementName }, Localization.Messages.Uc());
			if (lookup.Result != null)
				return WrapResult(lookup.Result);
			// The lookup reports which dimension and subset matched, and its first element becomes
			// the header's selection.
			MdxEditResult editResult = MdxEdits.SetHeader(query, lookup.DimensionName, lookup.SubsetName, lookup.Elements()[0]);
			return editResult.Error != null ? WrapResult(ToolResult.Fail(editResult.Error)) : ReplaceQuery(context, editResult.Query, editResult.Summary);
		}
	}
}
