/*
 * Changes which members a form's row or column axis shows for a named dimension. Run checks the
 * arguments, reads the active form's axes on the macro context, and looks the dimension up among
 * the row axes first, then the column axes. A match goes to ApplyAxis, which resolves each
 * requested element on the server, builds the new member list and writes a rewritten RPT formula
 * with an inline MDX set back into the axis cell. With no match on a form with dynamic tuples,
 * ApplyColumnDimension instead works out which columns to remove and add and calls the per-member
 * axis tools one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Pelbedex.TM1.ActiveFormV2;
using Pelbedex.TM1.API;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Tools.Slice
{
	// af_set_subset — set the member/element subset on a TM1 row or column axis by dimension NAME.
	// For an axis driven by an RPT formula the inline MDX set is rewritten; otherwise the column
	// dimension's members are added/removed one by one.
	public static class AfSetSubsetTool
	{
		/// <summary>
		/// Used as the registered tool name and passed to ResolveAxisTargetAsync with every element
		/// lookup.
		/// </summary>
		private const string ToolName = "af_set_subset";

		/// <summary>
		/// Registers the schema and description with the executor, which calls Run with each call's
		/// argument object; the tool is marked as needing confirmation.
		/// </summary>
		public static void Register(SliceToolExecutor exec)
		{
			// Only dimensionName, elements and action are required; a call missing any of them is
			// still passed to Run, which checks them itself.
			JObject schema = JObject.Parse(@"{
""type"": ""object"",
""properties"": {
""sliceId"":       {""type"": ""string"",  ""description"": ""Optional Excel-add-in slice sheet id."" },
""dimensionName"": {""type"": ""string"",  ""description"": ""The TM1 dimension whose axis to edit (NOT a subset name). E.g. pass \""Version\"" to change the version axis of a Version\u00d7Year grid — do NOT pass \""Actual\"" (a member) or a subset name here.""},
""elements"":      {""type"": ""array"",   ""items"": {""type"": ""string""}, ""description"": ""Elements exactly as the user gave them; the tool resolves the hierarchy.""},
""action"":        {""type"": ""string"",  ""enum"": [""replace"",""add""], ""description"": ""replace = whole dim subset = these elements; add = append these elements (preserves others)."" },
""atTop"":          {""type"": ""boolean"", ""description"": ""Only for single-element add: true = same-level member immediately BEFORE the cell's member (\""top\""), false = immediately AFTER (\""bottom\"", default)."" }
},
""required"": [""dimensionName"",""elements"",""action""]
}");
			exec.Register(new ToolDefinition
			{
				Name = ToolName,
				Description = @"Change a member/element SUBSET on a TM1 axis identified by DIMENSION NAME (axisName is optional). Use it for requests such as ""add 2024 to the years axis"", ""set the months axis to these months"", or ""replace the row subset with leaf products"". Pass the dimension (e.g. ""Version"", ""Month"", ""Department"") as dimensionName; the tool reads this active slice's Excel grid itself, so it always edits the axis LIVE in the form. action=""replace"" swaps the dimension's whole subset to the given elements; action=""add"" appends the given elements to the current subset (keeping the others) — for single-element add, optionally atTop puts it at the top of the axis. The underlying row/column calc definition is updated too, so the edit survives a refresh. Hardware-guarded (drives the form's COM pivot and writes the grid). To set a single element pass a one-element list.",
				Parameters = schema,
				RequiresConfirmation = true,
				Category = "hardware",
				HumanLabel = "Changing the data axis shown",
			}, call => Run(call.Arguments));
		}

		private static async Task<ToolResult> Run(JObject a)
		{
			string dimName = (string)a["dimensionName"];
			// A missing action becomes an empty string, which then fails the check below, and
			// lowercasing lets "Replace" or "ADD" match.
			string action = ((string)a["action"] ?? "").ToLowerInvariant();
			if (string.IsNullOrWhiteSpace(dimName))
				return ToolResult.Fail("af_set_subset needs a dimensionName ('Version', 'Month', ...) — pass the dimension, not the subset/member, plus elements[].");
			// These values get their own message pointing at the supported actions instead of the
			// generic one below.
			if (action == "new_subset" || action == "newsubset")
				return ToolResult.Fail("af_set_subset: action '" + action + "' is not supported — this tool uses 'replace' (whole dim := elements) or 'add' (append)");
			if (action != "replace" && action != "add" && action != "remove")
				return ToolResult.Fail("action must be 'replace', 'add' or 'remove'");

			AfAxisEditMarshal.Request mreq;
			try
			{
				// PrepareSelectionContext runs before GetActiveForm, and both run inside OnMacro;
				// if either throws, the exception text is returned as the failure.
				mreq = await AfColumnHelper.OnMacro(() =>
				{
					AddIn.PrepareSelectionContext();
					return AfAxisEditMarshal.Read(AddIn.GetActiveForm());
				});
			}
			catch (Exception ex) { return ToolResult.Fail("could not read the form's axes: " + ex.Message); }
			// A null request or one with Ok false fails, using the request's own Error when it has
			// one.
			if (mreq == null || !mreq.Ok) return ToolResult.Fail(mreq?.Error ?? "could not read the form's axes");

			// Both lookups ignore case; if the dimension is on both axes, the row axis wins and
			// isRow is passed as true.
			AfAxisEditMarshal.AxisReq rowHit = mreq.Rows.FirstOrDefault(x => string.Equals(x.Dim, dimName, StringComparison.OrdinalIgnoreCase));
			AfAxisEditMarshal.AxisReq colHit = mreq.Cols.FirstOrDefault(x => string.Equals(x.Dim, dimName, StringComparison.OrdinalIgnoreCase));
			AfAxisEditMarshal.AxisReq axis = rowHit ?? colHit;
			if (axis != null)
				return await ApplyAxis(mreq, axis, dimName, action, a, rowHit != null);

			// Fallback: the dimension may be the form's column dimension, edited member by member.
			if (mreq.DynamicTuples)
				return await ApplyColumnDimension(mreq, dimName, action, a, false);
			return ToolResult.Fail($"the user requested dimension '{dimName}', which is not on either the rows or the columns ('{dimName}' is not on the axis)");
		}

		private static async Task<ToolResult> ApplyAxis(AfAxisEditMarshal.Request mreq, AfAxisEditMarshal.AxisReq axis, string dimName, string action, JObject a, bool isRow)
		{
			JArray ja = a["elements"] as JArray;
			// Null and blank entries are dropped, and a missing or non-array elements value gives
			// an empty list, so the request fails.
			List<string> requested = (ja == null) ? new List<string>()
				: ja.Select(t => (string)t).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
			if (requested.Count == 0) return ToolResult.Fail($"af_set_subset: action '{action}' needs at least one element in the request list");

			Instance server;
			// A server name the current instances do not know throws from the indexer, and that is
			// turned into a failure.
			try { server = Instances.Current[mreq.Server]; }
			catch { return ToolResult.Fail($"no active TM1 connection for server '{mreq.Server}' (the slice cannot be edited)"); }

			string axisLabel = isRow ? "rows" : "columns";

			// The RPT formula's second argument names the dimension as "server:dimension[:hierarchy]".
			List<string> rptArgs = AfFormula.SplitRptArgs(axis.Formula);
			// For a second argument of "srv:Version:Plan", the quotes are trimmed and the split
			// gives rptDim Version and rptHier Plan; "srv:Version" gives Version for both; with
			// fewer than two arguments the split yields one empty part, rptDim is null and the
			// call fails.
			string[] dimSpec = (rptArgs.Count >= 2 ? rptArgs[1].Trim().Trim('"') : "").Split(':');
			string rptDim = dimSpec.Length >= 2 ? dimSpec[1] : null;
			string rptHier = dimSpec.Length >= 3 ? dimSpec[2] : rptDim;
			if (string.IsNullOrEmpty(rptDim))
				return ToolResult.Fail("could not read the dimension from the axis's RPT formula");

			List<string> current;
			try
			{
				// The grid is read again here, so current holds the members shown now, without
				// empties and without case-insensitive duplicates.
				current = await AfColumnHelper.OnMacro(() =>
				{
					AddIn.PrepareSelectionContext();
					ActiveForm form = AddIn.GetActiveForm();
					if (isRow)
						return (AfColumnHelper.SnapshotRowAxis(form).Rows ?? new List<AfColumnHelper.RowEntry>())
							.Select(r => r.Member).Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
					return (AfColumnHelper.SnapshotColumnAxis(form).Columns ?? new List<AfColumnHelper.ColumnEntry>())
						.Select(c => c.Member).Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
				});
			}
			catch (Exception ex) { return ToolResult.Fail($"could not read the current {axisLabel} members: " + ex.Message); }

			Element[] ordered = null;
			Dictionary<string, int> orderOf = null;
			List<string> resolved = new List<string>();
			// Every element is resolved before anything is written: the first ambiguous match
			// returns at once as a successful result carrying the ambiguity JSON, and the first
			// unknown element fails the whole call.
			foreach (string want in requested)
			{
				AfColumnHelper.AxisResolveResult r = await AfColumnHelper.ResolveAxisTargetAsync(server, rptDim, rptHier, current, want, ToolName);
				if (r.Ambiguous != null) return ToolResult.Ok(r.Ambiguous.ToString(Newtonsoft.Json.Formatting.None));
				if (r.Target == null)
					return ToolResult.Fail($"the user requested element '{want}', which is not an element of {rptDim}");
				resolved.Add(r.Target.Element);
				// The ordering table comes from the first resolved target and is reused for every
				// member in canonical.
				if (ordered == null)
				{
					ordered = r.Target.Ordered;
					orderOf = r.Target.OrderOf;
				}
			}

			// Map a shown member (name or alias) to its element name.
			Func<string, string> canonical = s =>
			{
				int i;
				// A string found in orderOf at a valid index with a non-null element is replaced
				// by that element's Name; anything else, including an unknown alias, passes
				// through unchanged.
				if (orderOf != null && s != null && orderOf.TryGetValue(s, out i) && ordered != null && i >= 0 && i < ordered.Length && ordered[i] != null)
					return ordered[i].Name;
				return s;
			};

			List<string> members;
			if (action == "remove")
			{
				HashSet<string> drop = new HashSet<string>(resolved, StringComparer.OrdinalIgnoreCase);
				// For example, current [Actual, Budget, Fcst] with resolved [Budget] leaves
				// [Actual, Fcst]; the comparison ignores case.
				members = current.Select(canonical).Where(s => !string.IsNullOrEmpty(s) && !drop.Contains(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
			}
			else
			{
				// "replace" makes the set just the resolved requests in the order they were given;
				// "add" appends them to the current members (as the schema says). Case-insensitive
				// duplicates are dropped.
				members = (action == "add" ? current.Select(canonical).Concat(resolved) : resolved).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
			}
			// Replace and add always leave at least one member because requested was non-empty, so
			// only remove can reach this.
			if (members.Count == 0)
				return ToolResult.Fail($"removing these would leave the {dimName} subset on the {axisLabel} empty");

			// Closing brackets are doubled for MDX bracketed identifiers, so a member a]b becomes
			// a]]b.
			Func<string, string> esc = s => (s ?? "").Replace("]", "]]");
			string hierPrefix = "[" + esc(rptDim) + "].[" + esc(rptHier) + "]";
			// With rptDim and rptHier both Version and members [Actual, Budget], the set is
			// "[Version].[Version].[Actual], [Version].[Version].[Budget]".
			string set = string.Join(", ", members.Select(m => hierPrefix + ".[" + esc(m) + "]"));
			string formula = AfFormula.SetRowColInlineMdx(axis.Formula, set);
			// Row and column are copied into locals so the write closure uses them and not the
			// axis object.
			int row = axis.Row;
			int col = axis.Col;

			// The new formula is written into the axis cell through Apply, and the text gives the
			// member count of the new set.
			return await AfAxisEditMarshal.Apply(ws =>
			{
				((Range)ws.Cells[row, col]).Formula = formula;
			}, $"{dimName} subset on the {axisLabel} set to {members.Count} member(s).");
		}

		/// <summary>
		/// The atTop value is passed on to every single-member add or remove call below.
		/// </summary>
		private static async Task<ToolResult> ApplyColumnDimension(AfAxisEditMarshal.Request mreq, string dimName, string action, JObject a, bool atTop)
		{
			JArray ja = a["elements"] as JArray;
			List<string> requested = (ja == null) ? new List<string>()
				: ja.Select(t => (string)t).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
			if (requested.Count == 0) return ToolResult.Fail($"af_set_subset: action '{action}' needs at least one element in the request list");

			Instance server;
			try { server = Instances.Current[mreq.Server]; }
			catch { return ToolResult.Fail($"no active TM1 connection for server '{mreq.Server}' (the slice cannot be edited)"); }

			AfColumnHelper.ColumnAxisSnapshot colAxis;
			try
			{
				colAxis = await AfColumnHelper.OnMacro(() =>
				{
					AddIn.PrepareSelectionContext();
					return AfColumnHelper.SnapshotColumnAxis(AddIn.GetActiveForm());
				});
			}
			catch (Exception ex) { return ToolResult.Fail("could not read the column axis: " + ex.Message); }
			if (colAxis == null || !colAxis.Ok || string.IsNullOrEmpty(colAxis.Dimension))
				return ToolResult.Fail("could not determine the column dimension of this slice");
			// This path only edits the form's column dimension; any other name fails with the
			// dimension the columns show.
			if (!string.Equals(colAxis.Dimension, dimName, StringComparison.OrdinalIgnoreCase))
				return ToolResult.Fail($"the user requested dimension '{dimName}', which is not on the rows, and the columns show '{colAxis.Dimension}'");

			List<string> current = colAxis.Columns.Select(c => c.Member).Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

			// Members are compared by their position in orderOf, not by text, so two strings that
			// orderOf maps to the same position count as the same element.
			Dictionary<string, int> orderOf = null;
			List<string> resolved = new List<string>();
			foreach (string want in requested)
			{
				AfColumnHelper.AxisResolveResult r = await AfColumnHelper.ResolveAxisTargetAsync(server, colAxis.Dimension, colAxis.Hierarchy, current, want, ToolName);
				if (r.Ambiguous != null) return ToolResult.Ok(r.Ambiguous.ToString(Newtonsoft.Json.Formatting.None));
				if (r.Target == null)
					return ToolResult.Fail($"the user requested element '{want}', which is not an element of {colAxis.Dimension}");
				resolved.Add(r.Target.Element);
				if (orderOf == null)
					orderOf = r.Target.OrderOf;
			}

			Func<string, int> indexOf = s =>
			{
				int i;
				if (orderOf == null || s == null || !orderOf.TryGetValue(s, out i)) return -1;
				return i;
			};
			// Requests with no position (-1) are left out of wantedIdx, so remove never matches
			// them and replace treats them as unwanted.
			HashSet<int> wantedIdx = new HashSet<int>(resolved.Select(indexOf).Where(i => i >= 0));
			Dictionary<string, int> currentIdx = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			foreach (string s in current)
				currentIdx[s] = indexOf(s);

			List<string> toRemove;
			List<string> toAdd;
			if (action == "remove")
			{
				// For example, if current is [Jan, Feb, Mar] and Feb is requested, only Feb is
				// removed; columns with no position are never removed.
				toRemove = current.Where(s => currentIdx[s] >= 0 && wantedIdx.Contains(currentIdx[s])).ToList();
				toAdd = new List<string>();
			}
			else
			{
				HashSet<int> presentIdx = new HashSet<int>(currentIdx.Values.Where(i => i >= 0));
				// For "replace", every current column whose element is not among the resolved
				// requests is removed, including columns whose member does not resolve to an index
				// (-1); "add" keeps them.
				toRemove = action == "add" ? new List<string>() : current.Where(s => currentIdx[s] < 0 || !wantedIdx.Contains(currentIdx[s])).ToList();
				// An element is added only if no current column already has its position; a
				// resolved name with no position is always added.
				toAdd = resolved.Where(s => !presentIdx.Contains(indexOf(s))).ToList();
			}

			if (toRemove.Count == 0 && toAdd.Count == 0)
				return ToolResult.Ok($"no change - {dimName} columns already match the request");
			// Removing every current column with nothing to add would leave the axis empty, so the
			// call fails before any edit is made.
			if (toRemove.Count >= current.Count && toAdd.Count == 0)
				return ToolResult.Fail($"removing these would leave the {dimName} columns empty");

			int removed = 0;
			int added = 0;
			// Removals run before additions. A "not found" error is skipped and not counted, while
			// any other error stops the loop and keeps the edits already made.
			foreach (string s in toRemove)
			{
				ToolResult r = await AfAxisEditor.InvokeRowAxisTool(s, atTop);
				if (!r.Success)
				{
					string err = r.Error ?? r.Content ?? "";
					if (err.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0) continue;
					return ToolResult.Fail($"could not remove '{s}' from the columns: " + err);
				}
				removed++;
			}
			// An error saying the member is "already" there is skipped without counting; any other
			// error stops here, after all removals have been done.
			foreach (string s in toAdd)
			{
				ToolResult r = await AfAxisEditor.InvokeColumnAxisTool(s, atTop);
				if (!r.Success)
				{
					string err = r.Error ?? r.Content ?? "";
					if (err.IndexOf("already", StringComparison.OrdinalIgnoreCase) >= 0) continue;
					return ToolResult.Fail($"could not add '{s}' to the columns: " + err);
				}
				added++;
			}

			// The counts include only calls that succeeded, not the skipped ones.
			return ToolResult.Ok($"{dimName} columns: removed {removed}, added {added} member(s).");
		}
	}
}
