/*
 * Plain settable record describing a document: text fields, ranking numbers and a set of
 * independent boolean flags. Nothing here links the flags, so IsVisible and IsHidden can both be
 * true.
 */
using System.Collections.Generic;

namespace Addin
{
    internal class DocumentInfo
    {
        public string Title { get; set; }

        public bool IsEnabled { get; set; }

        public string Author { get; set; }

        /// <summary>
        /// Tags starts null until a caller assigns a list.
        /// </summary>
        public List<string> Tags { get; set; }

        public bool IsHidden { get; set; }

        public bool IsLocked { get; set; }

        public bool IsPublic { get; set; }

        public bool IsArchived { get; set; }

        public bool IsShared { get; set; }

        public string Summary { get; set; }

        public int Priority { get; set; }

        public int Rank { get; set; }

        public bool IsDefault { get; set; }

        public string Notes { get; set; }

        public string Owner { get; set; }

        public bool IsReadOnly { get; set; }

        public bool IsVisible { get; set; }
    }
}
