// Stand-in for Excel's object model (Microsoft.Office.Interop.Excel), written from the add-in's calls: Application and its events.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("ExcelHost")]

namespace Microsoft.Office.Interop.Excel
{
    public delegate void AppEvents_WorkbookOpenEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookActivateEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookDeactivateEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);
    public delegate void AppEvents_WorkbookBeforeSaveEventHandler(Workbook Wb, bool SaveAsUI, ref bool Cancel);
    public delegate void AppEvents_WorkbookAfterSaveEventHandler(Workbook Wb, bool Success);
    public delegate void AppEvents_SheetChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_SheetBeforeDoubleClickEventHandler(object Sh, Range Target, ref bool Cancel);
    public delegate void AppEvents_SheetCalculateEventHandler(object Sh);
    public delegate void AppEvents_SheetActivateEventHandler(object Sh);

    public interface _Application
    {
        Indexer<Range> Range { get; }
    }

    // The host creates one, adds workbooks and raises the events of what the user does through the Raise methods.
    // The model raises SheetCalculate itself (Worksheet.Calculate) and nothing else; no event is raised while EnableEvents is false.
    public class Application : _Application
    {
        internal Workbook Book;
        internal Range Clip;

        public Application() { Workbooks = new Workbooks(this); }

        Worksheet Sheet => Book?.Active as Worksheet;

        public Workbooks Workbooks { get; }
        public Workbook ActiveWorkbook => Book;
        public dynamic ActiveSheet => Book?.Active;
        public dynamic Selection => Sheet?.Selection;
        public Range ActiveCell => Sheet == null ? null : new Range(Sheet, Sheet.Selection.Row, Sheet.Selection.Column);
        public Window ActiveWindow => Book?.Window;
        public WorksheetFunction WorksheetFunction => new WorksheetFunction();
        public bool EnableEvents { get; set; } = true;
        public bool ScreenUpdating { get; set; } = true;
        public bool DisplayAlerts { get; set; } = true;
        public bool PrintCommunication { get; set; } = true;
        public XlCalculation Calculation { get; set; } = XlCalculation.xlCalculationAutomatic;
        public XlCalculationState CalculationState => XlCalculationState.xlDone; // nothing is ever being calculated
        public XlMousePointer Cursor { get; set; } = XlMousePointer.xlDefault;
        public string Version => "16.0";
        public Indexer<Range> Range => new Indexer<Range>((a, b, c, d, e) => Sheet.get_Range(a, b));
        // The cell whose worksheet function is computing; the host sets it while it calls the function.
        public dynamic Caller { get; internal set; }

        public Range Union(Range Arg1, Range Arg2, params object[] Args) =>
            new Range(Arg1.Sheet, new[] { Arg1, Arg2 }.Concat(Args.OfType<Range>()).SelectMany(r => r.Areas));

        public Range Intersect(Range Arg1, Range Arg2, params object[] Args)
        {
            var areas = Arg1.Areas;
            foreach (var range in new[] { Arg2 }.Concat(Args.OfType<Range>()))
                areas = range.Sheet != Arg1.Sheet ? new List<Rect>() : areas.SelectMany(a => range.Areas.Where(b => a.Overlaps(b)).Select(b => a.Common(b))).ToList();
            return areas.Count == 0 ? null : new Range(Arg1.Sheet, areas);
        }

        public dynamic Evaluate(object Name) => Sheet.Evaluate(Name);

        public void Goto(object Reference = null, object Scroll = null)
        {
            var range = Reference as Range ?? Sheet.get_Range(Reference);
            range.Select();
            if (!Refs.Bool(Scroll, false)) return;
            ActiveWindow.ScrollRow = range.Row;
            ActiveWindow.ScrollColumn = range.Column;
        }

        public event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        public event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        public event AppEvents_WorkbookDeactivateEventHandler WorkbookDeactivate;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
        public event AppEvents_WorkbookBeforeSaveEventHandler WorkbookBeforeSave;
        public event AppEvents_WorkbookAfterSaveEventHandler WorkbookAfterSave;
        public event AppEvents_SheetChangeEventHandler SheetChange;
        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
        public event AppEvents_SheetBeforeDoubleClickEventHandler SheetBeforeDoubleClick;
        public event AppEvents_SheetCalculateEventHandler SheetCalculate;
        public event AppEvents_SheetActivateEventHandler SheetActivate;

        public void RaiseWorkbookOpen(Workbook wb) { if (EnableEvents) WorkbookOpen?.Invoke(wb); }
        public void RaiseWorkbookActivate(Workbook wb) { if (EnableEvents) WorkbookActivate?.Invoke(wb); }
        public void RaiseWorkbookDeactivate(Workbook wb) { if (EnableEvents) WorkbookDeactivate?.Invoke(wb); }
        public void RaiseWorkbookAfterSave(Workbook wb, bool success) { if (EnableEvents) WorkbookAfterSave?.Invoke(wb, success); }
        public void RaiseSheetSelectionChange(object sh, Range target) { if (EnableEvents) SheetSelectionChange?.Invoke(sh, target); }
        public void RaiseSheetCalculate(object sh) { if (EnableEvents) SheetCalculate?.Invoke(sh); }
        public void RaiseSheetActivate(object sh) { if (EnableEvents) SheetActivate?.Invoke(sh); }

        // The sheet's own Change event first, then the application's SheetChange.
        public void RaiseSheetChange(object sh, Range target)
        {
            if (!EnableEvents) return;
            (sh as Worksheet)?.RaiseChange(target);
            SheetChange?.Invoke(sh, target);
        }

        // These return Cancel as the handlers leave it.
        public bool RaiseWorkbookBeforeClose(Workbook wb)
        {
            bool cancel = false;
            if (EnableEvents) WorkbookBeforeClose?.Invoke(wb, ref cancel);
            return cancel;
        }

        public bool RaiseWorkbookBeforeSave(Workbook wb, bool saveAsUI)
        {
            bool cancel = false;
            if (EnableEvents) WorkbookBeforeSave?.Invoke(wb, saveAsUI, ref cancel);
            return cancel;
        }

        public bool RaiseSheetBeforeDoubleClick(object sh, Range target)
        {
            bool cancel = false;
            if (EnableEvents) SheetBeforeDoubleClick?.Invoke(sh, target, ref cancel);
            return cancel;
        }
    }
}
