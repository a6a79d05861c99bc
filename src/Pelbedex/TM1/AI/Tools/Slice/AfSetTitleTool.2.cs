/*
 * Registers a tool that needs confirmation and sets a title element on the active form: it takes a
 * dimension name and an optional axis key and finds the slice cell for that dimension. Execution
 * first captures a snapshot of the form on the macro context and then looks up the server instance
 * the snapshot names. It then asks AfColumnHelper to resolve the dimension on each candidate axis
 * and stops at the first match. That cell's formula is rewritten through ApplyToActiveSheet under
 * a descriptive undo label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Pelbedex.TM1.API;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    /// <summary>
    /// Sets the <c>SUBNM</c> title on the active slice ref that slices the given dimension,
    /// identified by the dimension it slices.
    /// </summary>
    public static class AfSetTitleTool
    {
        /// <summary>
        /// The schema JSON is parsed once, at registration, and the handler forwards only the
        /// call's arguments to Execute.
        /// </summary>
        public static void Register(SliceToolExecutor exec)
        {
            var parameters = JObject.Parse(AfSetTitleToolStrings.SchemaJson());

            exec.Register(new ToolDefinition
            {
                Name = AfSetTitleToolStrings.ToolName(),
                Description = AfSetTitleToolStrings.Description(),
                Parameters = parameters,
                RequiresConfirmation = true,
                Category = AfSetTitleToolStrings.Category(),
                HumanLabel = AfSetTitleToolStrings.HumanLabel()
            }, call => Execute(call.Arguments));
        }

        private static async Task<ToolResult> Execute(JObject p)
        {
            // A missing key casts to null, so a blank dimension fails before any Excel work, while
            // a blank axis means every axis is searched.
            var dimension = (string)p[AfSetTitleToolStrings.ParamDimension()];
            var axisFilter = (string)p[AfSetTitleToolStrings.ParamAxis()];
            if (string.IsNullOrWhiteSpace(dimension))
                return ToolResult.Fail(AfSetTitleToolStrings.ErrMissingDimension());

            AfFormState.Snapshot state;
            try
            {
                // The selection context is prepared before the active form is read, and any
                // exception during capture becomes a failure that carries its message.
                state = await AfColumnHelper.OnMacro(() =>
                {
                    AddIn.PrepareSelectionContext();
                    return AfFormState.CaptureActive(AddIn.GetActiveForm());
                });
            }
            catch (Exception ex) { return ToolResult.Fail(AfSetTitleToolStrings.ErrCaptureFailed() + ex.Message); }
            // The snapshot's own message is preferred over the generic no-active-slice error.
            if (state == null || !state.IsActive)
                return ToolResult.Fail(state != null && state.Message != null ? state.Message : AfSetTitleToolStrings.ErrNoActiveSlice());
            if (state.SliceByDimension.Count == 0)
                return ToolResult.Fail(AfSetTitleToolStrings.ErrSliceNotFound());

            var ranKeys = state.SliceByDimension.Keys.ToList();
            // The axis filter is matched against snapshot keys case-insensitively, and an
            // unmatched filter yields null, so the search falls back to every axis instead of
            // failing.
            var resolvedRankKey = string.IsNullOrEmpty(axisFilter)
                ? null
                : ranKeys.FirstOrDefault(k => string.Equals(k, axisFilter, StringComparison.OrdinalIgnoreCase));

            Instance instance;
            // If the indexer throws, the result is reported as an unknown or unconnected instance.
            try { instance = Instances.Current[state.Instance]; }
            catch { return ToolResult.Fail(AfSetTitleToolStrings.ErrUnknownInstance() + state.Instance + AfSetTitleToolStrings.ErrNotConnected()); }

            // Check each axis (or just the filtered one) for one slicing this dimension.
            var toCheck = resolvedRankKey != null ? new[] { resolvedRankKey } : ranKeys.ToArray();
            string target = null, displayLabel = null, ranKeyUsed = null;
            foreach (var rk in toCheck)
            {
                var result = await AfColumnHelper.ResolveAxisTargetAsync(instance,
                    state.SliceByDimension[rk], rk, new List<string>(), dimension, AfSetTitleToolStrings.ToolName());
                // An ambiguity is returned as a successful payload only when exactly one axis is
                // checked; with keys A and B, where A is ambiguous and B resolves, B is used.
                if (result.Ambiguous != null && toCheck.Length == 1)
                    return ToolResult.Ok(result.Ambiguous.ToString(Newtonsoft.Json.Formatting.None));
                if (result.Target != null)
                {
                    target = result.Target.Element;
                    displayLabel = result.Target.DisplayLabel;
                    ranKeyUsed = rk;
                    break;
                }
            }

            // The failure text lists every axis key that was checked.
            if (target == null)
                return ToolResult.Fail(AfSetTitleToolStrings.ErrNotSlicingForm() + dimension +
                    AfSetTitleToolStrings.ErrOnSlicingAxes() + string.Join(AfSetTitleToolStrings.ListSeparator(), toCheck) +
                    AfSetTitleToolStrings.ErrSetTheseFirst());

            var refColLetter = state.SliceByDimension[ranKeyUsed];

            return await AfFormState.ApplyToActiveSheet((Worksheet sheet) =>
            {
                // The value stored for the axis key is used directly as the range address.
                var anchorRange = sheet.Range[refColLetter, Type.Missing];
                // A formula that is not a string is treated as empty before the element is
                // replaced.
                var originalFormula = anchorRange.Formula as string ?? string.Empty;
                var updated = AfFormula.ReplaceSubnmElement(originalFormula, target, null);
                anchorRange.Formula = updated;
            }, AfSetTitleToolStrings.UndoLabelSetPrefix() + ranKeyUsed + AfSetTitleToolStrings.UndoLabelOnSuffix() + (displayLabel ?? target) + AfSetTitleToolStrings.UndoLabelClose());
        }
    }
}
