// Stand-in for Excel-DNA's ExcelDna.Integration namespace: the members the add-in calls, with hooks for the host program.
using System;
using System.Collections.Concurrent;

namespace ExcelDna.Integration
{
    public interface IExcelAddIn
    {
        void AutoOpen();
        void AutoClose();
    }

    public static class ExcelDnaUtil
    {
        // Host hook: the host sets this to its Excel application before it calls AutoOpen.
        public static object Application { get; set; }

        public static bool IsInFunctionWizard() => false;
    }

    public delegate void ExcelAction();

    public static class ExcelAsyncUtil
    {
        static readonly ConcurrentQueue<ExcelAction> macros = new ConcurrentQueue<ExcelAction>();

        public static void QueueAsMacro(ExcelAction action) => macros.Enqueue(action);

        // Host hook: the host calls this after each command; it runs the queued macros, those queued meanwhile included.
        public static void RunQueuedMacros()
        {
            while (macros.TryDequeue(out var action))
                action();
        }
    }

    public class ExcelReference
    {
        // Called by the host when it passes a reference argument to a worksheet function; rows and columns are zero-based.
        public ExcelReference(int rowFirst, int rowLast, int columnFirst, int columnLast, IntPtr sheetId)
        {
            RowFirst = rowFirst;
            RowLast = rowLast;
            ColumnFirst = columnFirst;
            ColumnLast = columnLast;
            SheetId = sheetId;
        }

        public int RowFirst { get; }
        public int RowLast { get; }
        public int ColumnFirst { get; }
        public int ColumnLast { get; }
        public IntPtr SheetId { get; }
    }

    public enum ExcelError
    {
        ExcelErrorValue
    }

    public sealed class ExcelMissing
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ExcelFunctionAttribute : Attribute
    {
        public string Name;
        public string Description;
        public bool IsThreadSafe;
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class ExcelArgumentAttribute : Attribute
    {
        public string Name;
        public string Description;
    }
}
