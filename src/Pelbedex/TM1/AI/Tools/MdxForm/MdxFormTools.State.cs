using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Pelbedex.TM1.API;

namespace Pelbedex.TM1.AI.Tools.MdxForm
{
    public static partial class MdxFormTools
    {
        /// <summary>The running Excel application the forms are written into.</summary>
        private static Application ExcelApplication() => (Application)ExcelDnaUtil.Application;

        /// <summary>The refusal the form tools give while the licence is not valid.</summary>
        internal static string BuildStatusText() => "The MDX form tools need a valid licence.";

        /// <summary>An outcome that ends the edit with the given result.</summary>
        private static ActionOutcome WrapResult(ToolResult result) => new ActionOutcome { Result = result };

        /// <summary>An outcome that ends the edit with a note and writes nothing (the query is unchanged).</summary>
        private static ActionOutcome WrapMessage(string message) => new ActionOutcome { Succeeded = true, Message = message };

        /// <summary>Puts the edited query on the context; RunWithContextAsync then writes it to the form with the summary.</summary>
        private static ActionOutcome ReplaceQuery(FormContext context, MdxQuery query, string summary)
        {
            context.Query = query;
            return new ActionOutcome { Message = summary };
        }

        /// <summary>The edit context of a loaded form: its instance and a copy of its query to edit.</summary>
        private static FormContext CreateContext(CheckOutcome source) =>
            new FormContext { Instance = source.Instance, Selection = source, Query = source.Query()?.Clone() };

        /// <summary>The element name a resolved axis target stands for.</summary>
        private static string WrapMessage(Slice.AfColumnHelper.AxisTarget target) => target.Element;

        /// <summary>The dimension of the context's query (rows, columns or headers) that the given name names, ignoring case; else the name itself.</summary>
        private static string ResolveElementName(FormContext context, string name)
        {
            if (name == null || context.Query == null) return name;
            var dims = context.Query.Columns.Concat(context.Query.Rows).Select(f => f.Dimension).Concat(context.Query.Headers.Select(h => h.Dimension));
            return dims.FirstOrDefault(d => EqualsIgnoreCase(d, name.Trim())) ?? name;
        }

        /// <summary>The state of one form build (BuildMdxAsync): the cube asked for, the query and its MDX, and where Render put the form.</summary>
        private sealed partial class ExpectedNameMatcher
        {
            public string ExpectedName;
            public string Label;
            public Instance Instance;
            /// <summary>The cube name that matched ExpectedName.</summary>
            public string Description;
            /// <summary>The aliases written beside the form.</summary>
            public List<string> Items;
            /// <summary>The MDX text of the form.</summary>
            public string Key;
            public MdxQuery Query;
            /// <summary>The number of title rows (headers of the parsed form), 0 for none.</summary>
            public int Depth;
            public int EndIndex;
            public FormArguments Arguments;

            internal bool Matches(string name) => EqualsIgnoreCase(name, ExpectedName);
        }
    }
}
