/*
 * Where a Pulse event happens: the workbook, its path, the sheet and the TM1 instance, with the rules
 * and the source the context came from (pushed by an operation, or the fallback of the active
 * workbook). ConfigurationChain links the contexts through Previous and skips the retired ones.
 */
namespace Addin
{
    internal class PulseContext
    {
        /// <summary>The context when nothing was pushed or reported: all fields null.</summary>
        public static readonly PulseContext Default = new PulseContext(null, null, null, null, null, null);

        private volatile PulseContext previous;
        private volatile bool retired;

        public PulseContext(string workbook, string workbookPath, string sheet, string instance, string[] rules, string source)
        {
            Workbook = workbook;
            WorkbookPath = workbookPath;
            Sheet = sheet;
            Instance = instance;
            Rules = rules;
            Source = source;
        }

        public string Workbook { get; }

        public string WorkbookPath { get; }

        public string Sheet { get; }

        public string Instance { get; }

        public string[] Rules { get; }

        public string Source { get; }

        public void SetPrevious(PulseContext context) => previous = context;

        public PulseContext GetPrevious() => previous;

        public void SetRetired(bool value) => retired = value;

        public bool IsRetired() => retired;
    }
}
