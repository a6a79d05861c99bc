/*
 * Adds the descendants of one element on the active form's row axis by drilling on that element's
 * row, so they appear beneath it. A snapshot of the row axis and the form's server instance name
 * are taken on the macro thread. The element name is then resolved against that dimension and
 * hierarchy on the connected instance, and matched back to a row on the form. The drill itself
 * runs back on the macro thread at that row and the axis header column. An ambiguous name returns
 * its candidate data as a successful result instead of drilling.
 */
using System;
using System.Collections.Generic;
using ExcelDna.Integration;
using Newtonsoft.Json.Linq;
using Pelbedex.TM1.ActiveFormV2;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    using Excel = Microsoft.Office.Interop.Excel;
    /// <summary>
    /// Active-form slice tool: adds the descendants of an element that is already on the active form's
    /// row axis by drilling on that element's row, so the descendants land below it.
    /// </summary>
    public static class AfAddDescendantsTool
    {
        public static void Register(SliceToolExecutor exec)
        {
            var schema = JObject.Parse(Properties.Resources.tool_add_descendants_to_active_form_json);
            exec.RegisterTool(
                new ToolDefinition
                {
                    Name = "add_descendants_to_active_form",
                    Description = Properties.Resources.tool_add_descendants_to_active_form_description,
                    Parameters = schema,
                    RequiresConfirmation = true,
                    Category = "Edit",
                    HumanLabel = "Add element descendants to active form"
                },
                call => RunAsync(call.Arguments));
        }

        private static async System.Threading.Tasks.Task<ToolResult> RunAsync(JObject args)
        {
            string name = (string)args[ToolArgNames.Name];
            // Blank or whitespace names are rejected before any Excel or server work.
            if (string.IsNullOrWhiteSpace(name))
                return ToolResult.Fail("add_descendants_to_active_form needs a non-empty 'name' — the parent element whose descendants to add, exactly as it appears on the active form's row axis.");

            AfColumnHelper.RowAxisSnapshot snap;
            string sliceInstance;
            try
            {
                var snapData = await AfColumnHelper.OnMacro(() =>
                {
                    AddIn.PrepareSelectionContext();
                    Pelbedex.TM1.ActiveFormV2.ActiveForm a = AddIn.GetActiveForm();
                    var s = AfColumnHelper.SnapshotRowAxis(a);
                    // The instance name is read in the same macro-thread call as the snapshot, so
                    // both describe the same form.
                    string inst = (a != null && a.TM1RptView != null) ? a.TM1RptView.Instance : null;
                    return Tuple.Create(s, inst);
                });
                snap = snapData.Item1;
                sliceInstance = snapData.Item2;
            }
            catch (Exception ex)
            {
                return ToolResult.Fail("add_descendants_to_active_form failed reading the active form's row axis: " + ex.Message);
            }

            if (snap == null || !snap.Ok || string.IsNullOrEmpty(snap.Dimension))
                return ToolResult.Fail(snap != null && snap.Error != null ? snap.Error : "There's no active TM1 form to add descendants to.");
            // The drill targets a cell in the header column, so a form without one can't be
            // drilled.
            if (snap.HeaderCol < 1)
                return ToolResult.Fail("The active form's row axis has no header column, so descendants can't be placed.");

            Pelbedex.TM1.API.Instance inst2;
            // The current instances are indexed by the form's instance name; a missing or null
            // name throws and is reported as not connected.
            try { inst2 = ((Dictionary<string, Pelbedex.TM1.API.Instance>)Pelbedex.TM1.API.Instances.Current)[sliceInstance]; }
            catch { return ToolResult.Fail("The active form's TM1 instance '" + sliceInstance + "' isn't connected in this session."); }

            // Row members, skipping empty ones, are passed as the members already on the axis.
            var cur = new List<string>(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(snap.Rows, r => r.Member), x => !string.IsNullOrEmpty(x)));
            AfColumnHelper.AxisResolveResult res =
                await AfColumnHelper.ResolveAxisTargetAsync(inst2, snap.Dimension, snap.Hierarchy, cur, name, "add_descendants_to_active_form");
            // An ambiguous match is returned as a success carrying the compact JSON, not as an
            // error.
            if (res.Ambiguous != null) return ToolResult.Ok(res.Ambiguous.ToString(Newtonsoft.Json.Formatting.None));
            if (res.Target == null) return ToolResult.Fail("'" + name + "' was not found in " + snap.Dimension + " (case-insensitive), so it wasn't searched on the active form.");

            AfColumnHelper.RowEntry destEnt = null;
            foreach (var r in snap.Rows)
            {
                int o;
                // The first row whose member maps, in OrderOf, to the target's NewOrder is the
                // drill row; a null member is looked up as an empty string.
                if (res.Target.OrderOf.TryGetValue(r.Member ?? "", out o) && o == res.Target.NewOrder) { destEnt = r; break; }
            }
            if (destEnt == null) return ToolResult.Fail("'" + (res.Target.DisplayLabel ?? res.Target.Element) + "' is not on the active form's row axis, so there's nothing to add below — use add_element_to_active_form to place it first.");

            // Row, column and label are copied into locals before the macro-thread lambda captures
            // them.
            int destRow = destEnt.Row, destHeaderCol = snap.HeaderCol;
            string destName = res.Target.DisplayLabel ?? res.Target.Element;
            bool applied;
            try
            {
                applied = await AfColumnHelper.OnMacro(() => Pelbedex.TM1.ActiveFormV2.ActiveForm.DrillActiveForm((Excel.Worksheet)((Excel.Application)ExcelDnaUtil.Application).ActiveSheet, destRow, destHeaderCol));
            }
            catch (Exception ex)
            {
                return ToolResult.Fail("Add descendants failed: " + ex.Message);
            }
            // A false return from the drill is reported as the element having no descendants.
            if (!applied) return ToolResult.Fail("'" + destName + "' has no descendants to add below it — it's a leaf element. Add it directly with add_element_to_active_form instead.");
            return ToolResult.Ok("Added the descendants of '" + destName + "' to the active form, placed below it.");
        }
    }
}
