/*
 * Registers a confirmation-gated tool that changes the title element of a cube on the selected
 * report. When it runs, it captures the selection on the Excel macro thread and looks up the
 * server instance. It then tries each candidate cube in turn to resolve the requested target to an
 * element. The first cube that resolves supplies both the element and the title cell address, and
 * ExcelBridge.Mutate rewrites that cell's formula and returns the success message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Addin;
using Pelbedex.TM1.API;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    using Excel = Microsoft.Office.Interop.Excel;
    /// <summary>
    /// Sets a title element in the workbook: replaces the subnm element in the title cell formula
    /// of the matching cube with the element resolved for the requested target.
    /// </summary>
    public static class AfSetTitleTool
    {
        public static void Register(SliceToolExecutor exec)
        {
            // The schema is parsed once at registration, so malformed schema text throws here
            // rather than when the assistant calls the tool.
            var parameters = JObject.Parse(Localization.Messages.SetTitleSchema());
            exec.RegisterTool(new ToolDefinition
            {
                Name = Localization.Messages.SetTitleName(),
                Description = Localization.Messages.SetTitleDescription(),
                Parameters = parameters,
                RequiresConfirmation = true,
                Category = Localization.Messages.SliceCategory(),
                HumanLabel = Localization.Messages.SetTitleLabel()
            }, c => Execute(c.Arguments));
        }

        private static async Task<ToolResult> Execute(JObject args)
        {
            var target = (string)args[Localization.Messages.TargetArgument()];
            var mode = (string)args[Localization.Messages.CubeArgument()];
            if (string.IsNullOrWhiteSpace(target)) return ToolResult.Fail(Localization.Messages.TargetRequired());

            SelectionInfo any;
            // Capturing the selection touches Excel, so it runs through OnMacro; any exception
            // becomes a failed result carrying the exception message.
            try { any = await AfColumnHelper.OnMacro(() => { AddIn.PrepareSelectionContext(); return ExcelBridge.CaptureSelection(AddIn.GetActiveForm()); }); }
            catch (Exception ex) { return ToolResult.Fail(Localization.Messages.SelectionFailedPrefix() + ex.Message); }
            // When the capture gives no reason of its own, the generic no-selection text is
            // reported.
            if (any == null || !any.Ok) return ToolResult.Fail((any != null && any.Why != null) ? any.Why : Localization.Messages.NoSelection());
            if (any.CubeToAxis.Count == 0) return ToolResult.Fail(Localization.Messages.NoCubes());

            var cubes = any.CubeToAxis.Keys.ToList();
            // The cube argument is matched case-insensitively, so "sales" selects "Sales"; an
            // empty or unmatched name gives null, and every cube is tried instead of failing.
            string hintCube = !string.IsNullOrEmpty(mode) ? cubes.FirstOrDefault(c => string.Equals(c, mode, StringComparison.OrdinalIgnoreCase)) : null;

            Instance instance;
            // Any exception from the lookup, including an unknown name, is reported as an unknown
            // instance.
            try { instance = Instances.Current[any.Instance]; }
            catch { return ToolResult.Fail(Localization.Messages.UnknownInstancePrefix() + any.Instance + Localization.Messages.UnknownInstanceSuffix()); }

            // When a specific cube was picked, resolve against that cube only.
            // Otherwise iterate every cube on the sheet.
            var cubeIter = hintCube != null ? new[] { hintCube } : cubes.ToArray();

            string subnm = null;
            string displayLabel = null;
            string clickCube = null;
            string cellAddress = null;

            foreach (var cubeName in cubeIter)
            {
                var axis = await AfColumnHelper.ResolveAxisTargetAsync(instance, cubeName, cubeName, new List<string>(), target, Localization.Messages.SetTitleName());
                // Ambiguity is returned as a successful result only when a single cube is tried,
                // so the assistant can choose; with cubes A and B, an ambiguous A is skipped and B
                // is tried.
                if (axis.Ambiguous != null && cubeIter.Length == 1) return ToolResult.Ok(axis.Ambiguous.ToString(Newtonsoft.Json.Formatting.None));
                if (axis.Target == null) continue;
                subnm = axis.Target.Element;
                displayLabel = axis.Target.DisplayLabel;
                clickCube = cubeName;
                cellAddress = any.CubeToAxis[cubeName];
                break;
            }
            // The failure message lists every cube that was tried.
            if (subnm == null) return ToolResult.Fail(Localization.Messages.NoTargetPrefix() + target + Localization.Messages.NoTargetMiddle() + string.Join(Localization.Messages.ListSeparator(), cubeIter) + Localization.Messages.NoTargetSuffix());
            var label = displayLabel ?? subnm;
            return await ExcelBridge.Mutate((Excel.Worksheet sheet) =>
            {
                Excel.Range cell = sheet.Range[cellAddress];
                // A formula that is not a string is treated as empty text before the element is
                // replaced.
                var current = cell.Formula as string ?? Localization.Messages.EmptyText();
                cell.Formula = AfFormula.ReplaceSubnmElement(current, subnm, null);
            }, Localization.Messages.SetTitleDonePrefix() + clickCube + Localization.Messages.SetTitleDoneMiddle() + label + Localization.Messages.SetTitleDoneSuffix());
        }
    }
}
