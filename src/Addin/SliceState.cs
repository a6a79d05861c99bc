/*
 * Holds the editable state of one data view: the expressions on the row, column and title axes,
 * per-key axis options, element bindings, path rows, and paging offsets and limits. Options and
 * bindings are keyed case-insensitively, and GetOption creates default options for a key it has
 * not seen. CloneWithQuery copies this state around a new query, and the static helpers build a
 * hierarchy member reference and compare expressions while ignoring whitespace and case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelbedex.TM1.AI.Tools.MdxForm;

namespace Addin
{
    internal sealed class AxisOptions
    {
        public string Caption;
        public string Expression;
        public int Depth;
        public bool ShowTotals;
        public bool IsHidden;
        public string a; // the display attribute of the axis members; null shows their names

        public AxisOptions()
        {
            Depth = 1;
            ShowTotals = true;
        }
    }

    internal sealed class ElementBinding
    {
        public string Alias;
        public string Source;
        public string Target;
    }

    internal sealed class SliceState
    {
        public string RowAxis;
        public string ColumnAxis;
        public string TitleAxis;
        public bool IsDirty;
        public MdxQuery Query;
        private Dictionary<string, AxisOptions> _options;
        private Dictionary<string, ElementBinding> _bindings;
        private List<string[]> _pathRows;
        public bool IsActive;
        public string CubeName;
        public string ViewName;
        public int RowOffset;
        public int RowLimit;
        public int ColumnOffset;
        public int ColumnLimit;

        public SliceState()
        {
            _options = new Dictionary<string, AxisOptions>(StringComparer.OrdinalIgnoreCase);
            _bindings = new Dictionary<string, ElementBinding>(StringComparer.OrdinalIgnoreCase);
            _pathRows = new List<string[]>();
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so callers that add or remove entries change
        /// this state directly.
        /// </summary>
        public Dictionary<string, AxisOptions> GetOptions()
        {
            return _options;
        }

        public Dictionary<string, ElementBinding> GetBindings()
        {
            return _bindings;
        }

        public List<string[]> GetPathRows()
        {
            return _pathRows;
        }

        public AxisOptions GetOption(string key)
        {
            // A null key becomes Localization.Messages.Z() for both lookup and storage, so all
            // null-key requests share one entry. A miss stores the new default, so later calls
            // return that same instance.
            if (!GetOptions().TryGetValue(key ?? Localization.Messages.Z(), out AxisOptions options))
            {
                options = new AxisOptions();
                GetOptions()[key ?? Localization.Messages.Z()] = options;
            }
            return options;
        }

        public SliceState CloneWithQuery(MdxQuery query)
        {
            var clone = new SliceState
            {
                RowAxis = RowAxis,
                ColumnAxis = ColumnAxis,
                TitleAxis = TitleAxis,
                IsDirty = IsDirty,
                Query = query,
                IsActive = IsActive,
                CubeName = CubeName,
                ViewName = ViewName,
                RowOffset = RowOffset,
                RowLimit = RowLimit,
                ColumnOffset = ColumnOffset,
                ColumnLimit = ColumnLimit
            };
            // The clone gets its own case-insensitive dictionaries, but the AxisOptions and
            // ElementBinding objects are shared. Changing a field on an option in one state
            // therefore also changes it in the other.
            foreach (KeyValuePair<string, AxisOptions> pair in GetOptions())
            {
                clone.GetOptions()[pair.Key] = pair.Value;
            }
            foreach (KeyValuePair<string, ElementBinding> pair in GetBindings())
            {
                clone.GetBindings()[pair.Key] = pair.Value;
            }
            // The list is new, but the row arrays are the same instances.
            clone.GetPathRows().AddRange(GetPathRows());
            return clone;
        }

        public static string BuildHierarchyMember(string dimension, string hierarchy, string element)
        {
            return Localization.Messages.TH() + MdxText.Hierarchy(dimension, hierarchy) + Localization.Messages.Dj()
                + MdxText.QuoteString(element) + Localization.Messages.da();
        }

        public static bool AreEquivalent(string left, string right)
        {
            return Normalize(MdxText.Braced(left ?? Localization.Messages.Z()))
                == Normalize(MdxText.Braced(right ?? Localization.Messages.Z()));
        }

        private static string Normalize(string text)
        {
            // Drops every whitespace character and lowercases with the invariant culture, so
            // "[Region].[North West]" becomes "[region].[northwest]". This also treats names that
            // differ only by inner spaces as equal.
            return new string((text ?? Localization.Messages.Z()).Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
        }
    }
}
