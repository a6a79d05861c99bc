/*
 * Registers a confirmation-gated slice tool that drills a named parent element on the active
 * form's row axis. Run first snapshots the row axis and the form's instance name inside
 * AfColumnHelper.OnMacro. It then resolves the element against that dimension and hierarchy on the
 * instance. Next it finds the row already showing the element and drills that row's header cell in
 * a second OnMacro call. Every failure returns ToolResult.Fail, while an ambiguous match is
 * returned through ToolResult.Ok as JSON.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pelbedex.TM1.ActiveFormV2;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    // Owns: TM1 Slices tool af_add_descendants.
    public static class AfAddDescendantsTool
    {
        /// <summary>
        /// The parameter schema is parsed from its token string on each call, and the handler
        /// passes only the call's arguments to Run.
        /// </summary>
        public static void Register(SliceToolExecutor exec)
        {
            var parameters = JObject.Parse(Tokens.af_add_descendants_parameters);
            exec.Register(
                new ToolDefinition
                {
                    Name = Tokens.af_add_descendants,
                    Description = Tokens.af_add_descendants_description,
                    Parameters = parameters,
                    RequiresConfirmation = true,
                    Category = Tokens.TM1_slices,
                    HumanLabel = Tokens.af_add_descendants_HumanLabel
                },
                async call => await Run(call.Arguments));
        }

        private static async Task<ToolResult> Run(JObject input)
        {
            string parent = (string)input[Tokens.parent_element];
            // A missing or whitespace parent fails before any Excel or server work starts.
            if (string.IsNullOrWhiteSpace(parent))
                return ToolResult.Fail(Tokens.af_add_descendants_error_parent);

            AfColumnHelper.RowAxisSnapshot snap;
            string instanceName;
            try
            {
                // Snapshot and instance name come from one macro call, so both describe the same
                // active form; the name is null when there is no form or report view.
                var data = await AfColumnHelper.OnMacro(() =>
                {
                    AddIn.PrepareSelectionContext();
                    var form = AddIn.GetActiveForm();
                    var s = AfColumnHelper.SnapshotRowAxis(form);
                    string inst = form != null && form.TM1RptView != null ? form.TM1RptView.Instance : null;
                    return Tuple.Create(s, inst);
                });
                snap = data.Item1;
                instanceName = data.Item2;
            }
            catch (Exception ex)
            {
                return ToolResult.Fail(Tokens.tool_snapshot_error + ex.Message);
            }

            // The snapshot's own error is preferred; the generic no-row-dimension message is used
            // only when the snapshot is null or carries no error.
            if (snap == null || !snap.Ok || string.IsNullOrEmpty(snap.Dimension))
                return ToolResult.Fail(snap == null || snap.Error == null ? Tokens.tool_no_row_dim : snap.Error);

            // The drill needs a header column, and a value below 1 means none was found.
            if (snap.HeaderCol < 1)
                return ToolResult.Fail(Tokens.af_row_no_header);

            Pelbedex.TM1.API.Instance inst;
            // Any exception from the instance lookup is reported as instance-not-found, naming the
            // requested instance.
            try { inst = Pelbedex.TM1.API.Instances.Current[instanceName]; }
            catch
            {
                return ToolResult.Fail(Tokens.tool_instance_not_found + instanceName + Tokens.tool_select_instance);
            }

            // Only non-empty row members are passed as the existing axis members.
            var existing = snap.Rows.Select(r => r.Member).Where(m => !string.IsNullOrEmpty(m)).ToList();
            var res = await AfColumnHelper.ResolveAxisTargetAsync(inst, snap.Dimension, snap.Hierarchy, existing, parent, Tokens.af_add_descendants);
            // Ambiguous matches go back as Ok with compact JSON rather than as a failure.
            if (res.Ambiguous != null) return ToolResult.Ok(res.Ambiguous.ToString(Formatting.None));
            if (res.Target == null)
                return ToolResult.Fail(Tokens.af_add_descendants_could_not + parent + Tokens.af_add_descendants_in + snap.Dimension + Tokens.af_add_descendants_children);

            AfColumnHelper.RowEntry parentEntry = null;
            // The first row whose member maps in OrderOf to NewOrder wins, and null members are
            // looked up under Tokens.af_empty; for example, with OrderOf {"A":3} and NewOrder 3,
            // the row showing "A" is chosen.
            foreach (var entry in snap.Rows)
            {
                int order;
                if (res.Target.OrderOf.TryGetValue(entry.Member ?? Tokens.af_empty, out order) && order == res.Target.NewOrder)
                {
                    parentEntry = entry;
                    break;
                }
            }
            if (parentEntry == null)
                return ToolResult.Fail(Tokens.af_add_descendants_could_not + (res.Target.DisplayLabel ?? res.Target.Element) + Tokens.tool_not_on_axis);

            int row = parentEntry.Row, headerCol = snap.HeaderCol;
            string targetLabel = res.Target.DisplayLabel ?? res.Target.Element;
            bool ok;
            try
            {
                // The drill runs on the current active sheet at the parent row and header column,
                // and a false result becomes the failure below.
                ok = await AfColumnHelper.OnMacro<bool>(() =>
                {
                    AddIn.PrepareSelectionContext();
                    return ActiveForm.DrillActiveForm((Worksheet)((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application).ActiveSheet, row, headerCol);
                });
            }
            catch (Exception ex)
            {
                return ToolResult.Fail(Tokens.af_add_descendants_expand_fail + ex.Message);
            }

            if (!ok)
                return ToolResult.Fail(Tokens.af_add_descendants_could_not + targetLabel + Tokens.af_add_descendants_drill);

            return ToolResult.Ok(Tokens.af_add_descendants_inserted + targetLabel + Tokens.af_add_descendants_as_children_of);
        }
    }
}
