/*
 * Registers a tool that swaps the dimensions on the row and column axes of the active form's
 * slice. Run reads the form's selections, requires exactly one row selection and one column
 * selection, and, when a dimension argument is given, checks where that dimension sits. It then
 * rebuilds each axis formula from the other axis's arguments and writes both cells to the active
 * sheet in one step.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    //Slice_AfPivot - swap rows and columns in the current slice
    public static class AfPivotTool
    {
        /// <summary>
        /// Only the call's Arguments reach Run, and the definition is flagged as needing
        /// confirmation.
        /// </summary>
        public static void Register(SliceToolExecutor exec)
        {
            var schema = JObject.Parse(TR.prot_pei);
            exec.Register(new ToolDefinition
            {
                Name = TR.prot_neu,
                Description = TR.prot_lep,
                Parameters = schema,
                RequiresConfirmation = true,
                Category = TR.prot_yai,
                HumanLabel = TR.prot_wbe
            }, c => Run(c.Arguments));
        }

        private static async Task<ToolResult> Run(JObject args)
        {
            AfMenuHelper.InputValues info;
            try
            {
                // The selection context is prepared before the form is read, inside OnMacro; any
                // exception becomes a failed result carrying its message.
                info = await AfColumnHelper.OnMacro(() =>
                {
                    AddIn.PrepareSelectionContext();
                    return AfMenuHelper.GetInfoFromForm(AddIn.GetActiveForm());
                });
            }
            catch (Exception ex)
            {
                return ToolResult.Fail(TR.prot_hln + ex.Message);
            }
            // A null info or a form without data fails, using the info's own error message when it
            // has one.
            if (info == null || !info.DoesFormContainData)
                return ToolResult.Fail(info?.ErrorMessage ?? TR.prot_uqg);
            if (info.IsAFLegacyView)
                return ToolResult.Fail(TR.prot_prx);
            // Exactly one selection per axis is required, so two column selections and one row
            // selection fail with both counts in the message.
            if (info.ColSelection.Count != 1 || info.RowSelection.Count != 1)
                return ToolResult.Fail(TR.prot_vax + info.ColSelection.Count + TR.prot_why + info.RowSelection.Count + TR.prot_xxd);

            var colSel = info.ColSelection[0];
            var rowSel = info.RowSelection[0];

            //If dimension given - check match. Default: pivot
            var pivotOnly = args?["dimension"] == null;
            // pivotOnly is true only when the key is absent, so a blank or whitespace dimension
            // still enters the check below and fails.
            var dimArg = (args?["dimension"]?.Value<string>() ?? "").Trim();
            var swap = (args?["swap"]?.Value<string>() ?? TR.prot_vcs).Trim();
            if (!pivotOnly)
            {
                if (string.IsNullOrWhiteSpace(dimArg) || string.IsNullOrWhiteSpace(swap))
                    return ToolResult.Fail(TR.prot_eiu);
                var matchCol = string.Equals(colSel.ActualDim, dimArg, StringComparison.OrdinalIgnoreCase);
                var matchRow = string.Equals(rowSel.ActualDim, dimArg, StringComparison.OrdinalIgnoreCase);
                if (!matchRow && !matchCol)
                    return ToolResult.Fail(TR.prot_lph + dimArg + TR.prot_nxy);
                // If the dimension already sits on the axis that the swap value names, the result
                // is success and the sheet is left unchanged.
                if (matchCol && swap == TR.prot_jkj || matchRow && swap == TR.prot_dly)
                    return ToolResult.Ok(TR.prot_fxw + dimArg + TR.prot_boi + swap + TR.prot_cmt);
            }

            //Build the new formulas - swap the dimension references between row and column
            var newRowFormula = ReplaceRptArgs(colSel.CellValue, true);
            // The formulas cross over: the new row formula is built from the column cell's
            // arguments, and the new column formula from the row cell's.
            var newColFormula = ReplaceRptArgs(rowSel.CellValue, false);
            // Cell positions and dimension names are copied into locals first, so the sheet
            // callback uses only these values.
            var rowCol = rowSel.ColIndex; var rowRow = rowSel.RowIndex;
            var colCol = colSel.ColIndex; var colRow = colSel.RowIndex;
            var colDim = colSel.ActualDim; var rowDim = rowSel.ActualDim;

            return await AfMenuHelper.DoOnActiveSheet(sheet =>
            {
                ((Range)sheet.Cells[rowRow, rowCol]).Formula = newRowFormula;
                ((Range)sheet.Cells[colRow, colCol]).Formula = newColFormula;
            }, TR.prot_olm + colDim + TR.prot_apm + rowDim + TR.prot_nec);
        }

        private static string ReplaceRptArgs(string formula, bool isRowFormula)
        {
            var args = AfFormula.SplitRptArgs(formula);
            // The split arguments keep their order and are joined with a separator between a
            // prefix and a closing piece; isRowFormula chooses which prefix is used.
            return (isRowFormula ? TR.prot_xnv : TR.prot_toy) + TR.prot_zwb + string.Join(TR.prot_bnc, args) + TR.prot_wub;
        }
    }
}
