using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using Messages = Localization.Messages;

namespace Pelbedex.TM1.AI.Tools.MdxForm
{
    public static partial class MdxFormTools
    {
        /// <summary>The shared callbacks of the form tools: which batch rows need the form's query, which headers have no element, and the form under the active cell.</summary>
        private sealed class DelegateCache
        {
            internal static readonly DelegateCache Shared = new DelegateCache();

            /// <summary>Every batch row needs the parsed query except a sheet-flags row that leaves the headers as they are.</summary>
            internal bool IsRelevantPayload(JObject row)
            {
                return ((string)row[Messages.ST()] ?? Messages.Z()).Trim().ToLowerInvariant() != Messages.aNX() || ToNullableBool(row[Messages.wF()]).HasValue;
            }

            /// <summary>A header without an element (an MDX clause) cannot be written as a title cell.</summary>
            internal bool IsElementEmpty(MdxHeader header)
            {
                return string.IsNullOrEmpty(header.Element);
            }

            /// <summary>The form under the active cell; runs on Excel's macro thread.</summary>
            internal CheckOutcome ReadActiveSelection()
            {
                CheckOutcome outcome = new CheckOutcome();
                Application app = ExcelApplication();
                Worksheet sheet = app.ActiveSheet as Worksheet;
                if (sheet == null)
                {
                    outcome.Error = "No worksheet is open.";
                    return outcome;
                }

                outcome.FormRef = MdxFormLocator.Pick(MdxFormLocator.Find(sheet), app.ActiveCell, out string error);
                outcome.Error = error;
                return outcome;
            }
        }

        /// <summary>The state of one options or batch edit: the form, the flags asked for, the query to write, and the slot for the snapshot taken before the write.</summary>
        private class FormValidationState
        {
            public CheckOutcome Selection;
            public MdxFormRef Ref;
            /// <summary>Write-back asked for, null when not given.</summary>
            public bool? ApplyFlag;
            /// <summary>Headers on the sheet asked for, null when not given.</summary>
            public bool? ExtraFlag;
            /// <summary>The query to write, null when only the write-back flag changes.</summary>
            public MdxQuery Query;
            public SinkSnapshot[] Snapshots;

            /// <summary>Writes the query and flags into the form and rebuilds the sheet; returns null or the error.</summary>
            internal string Run()
            {
                string error = MdxFormSink.Apply(ExcelApplication(), Ref, Selection.Query(), Query, ApplyFlag, ExtraFlag, out SinkSnapshot snapshot);
                Snapshots[0] = snapshot;
                if (error == null)
                {
                    MdxFormSink.Rebuild(ExcelApplication(), Ref.WorkbookName, Ref.SheetName);
                }

                return error;
            }
        }

        /// <summary>The state of one batch of edits (RunSetAsync).</summary>
        private sealed class ApplyFormAction : FormValidationState
        {
        }

        /// <summary>The state of a check that writes MDX text into a lone block.</summary>
        private sealed class FormRunState
        {
            public string Text;
            public CheckOutcome Selection;
            public SinkSnapshot[] Snapshots;

            internal string Run()
            {
                string error = MdxFormSink.WriteText(ExcelApplication(), Selection.FormRef, Text, out SinkSnapshot snapshot);
                Snapshots[0] = snapshot;
                if (error == null)
                {
                    MdxFormSink.Rebuild(ExcelApplication(), Selection.FormRef.WorkbookName, Selection.FormRef.SheetName);
                }

                return error;
            }
        }

        /// <summary>The state of an undo: how many steps, the form, the entries undone and the cell the last of them left active.</summary>
        private sealed class UndoFormAction
        {
            public int Index;
            public MdxFormRef Ref;
            public List<MdxUndoEntry> Entries;
            public string Key;

            internal string Run()
            {
                return MdxFormUndo.Undo(ExcelApplication(), Ref, Index, Entries);
            }

            internal bool CheckRendered()
            {
                return MdxFormSink.IsRendered(ExcelApplication(), Ref.WorkbookName, Ref.SheetName, Ref.Id, Key);
            }

            internal int CountEntries()
            {
                return MdxFormUndo.Count(Ref);
            }
        }

        /// <summary>Picks the factor of the dimension a name lookup settled on.</summary>
        private sealed class DimensionMatcher
        {
            public DimensionLookupState State;

            internal bool MatchesDimension(MdxFactor factor)
            {
                return EqualsIgnoreCase(factor.Dimension, State.DimensionName);
            }
        }

        /// <summary>A source set that CompareQueriesAsync may rewrite, unless a target factor keeps it.</summary>
        private sealed class SetExpression
        {
            public string SetKey;

            internal bool MatchesSet(MdxFactor factor)
            {
                return EqualsIgnoreCase(factor.Set, SetKey);
            }
        }
    }
}
