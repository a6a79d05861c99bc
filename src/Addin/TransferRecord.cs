/*
 * Plain settable record for a transfer: location text, three timestamps, size and offset numbers,
 * status flags and a list of sheets. It has no logic beyond one default value.
 */
using System;
using System.Collections.Generic;

namespace Addin
{
    internal class TransferRecord : TransferRecordAccessors
    {
        public string Name { get; set; }

        public string Alias { get; set; }

        public string Address { get; set; }

        public string City { get; set; }

        public string Region { get; set; }

        public string Country { get; set; }

        public string PostalCode { get; set; }

        public DateTime Created { get; set; }

        public DateTime Updated { get; set; }

        public DateTime Expires { get; set; }

        public string Label { get; set; }

        public string Description { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public int OffsetX { get; set; }

        public int OffsetY { get; set; }

        public string Caption { get; set; }

        /// <summary>
        /// This default is computed once for each new instance, when it is constructed.
        /// </summary>
        public string Source { get; set; } = Localization.Messages.Z();

        public string Format { get; set; }

        public bool IsActive { get; set; }

        public bool IsLoaded { get; set; }

        public bool IsSaved { get; set; }

        public bool IsFlagged { get; set; }

        public bool IsPinned { get; set; }

        /// <summary>
        /// Items starts null until a caller assigns a list.
        /// </summary>
        public List<SheetInfo> Items { get; set; }
    }
}
