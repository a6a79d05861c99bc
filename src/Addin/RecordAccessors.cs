/*
 * The usage log (log.cs) reads the workbook and sheet records through methods, as record.Caption()
 * and sheet.Status(0), while WorkbookRegistry uses their properties. The records derive from these
 * classes: an invocation finds the method here, any other use the property of the record.
 */
using System;
using System.Collections.Generic;

namespace Addin
{
    internal abstract class TransferRecordAccessors
    {
        private TransferRecord Record => (TransferRecord)this;

        public string Name() => Record.Name;
        public string Alias() => Record.Alias;
        public string Region() => Record.Region;
        public string PostalCode() => Record.PostalCode;
        public DateTime Created() => Record.Created;
        public DateTime Updated() => Record.Updated;
        public DateTime Expires() => Record.Expires;
        public void Expires(DateTime value) => Record.Expires = value;
        public string Label() => Record.Label;
        public string Description() => Record.Description;
        public int Width() => Record.Width;
        public int Height() => Record.Height;
        public int OffsetX() => Record.OffsetX;
        public int OffsetY() => Record.OffsetY;
        public string Caption() => Record.Caption;
        public string Source() => Record.Source;
        public string Format() => Record.Format;
        public bool IsActive() => Record.IsActive;
        public bool IsLoaded() => Record.IsLoaded;
        public bool IsSaved() => Record.IsSaved;
        public bool IsFlagged() => Record.IsFlagged;
        public List<SheetInfo> Items() => Record.Items;
    }

    internal abstract class SheetInfoAccessors
    {
        private SheetInfo Sheet => (SheetInfo)this;

        public string CubeName() => Sheet.CubeName;
        public string ViewName() => Sheet.ViewName;
        public string ViewOwner() => Sheet.ViewOwner;
        public string ElementKey() => Sheet.ElementKey;
        public string ElementFilter() => Sheet.ElementFilter;
        public string Owner() => Sheet.Owner;
        public DateTime LastActivated() => Sheet.LastActivated;
        public string LastUser() => Sheet.LastUser;
        public DateTime LastRefreshed() => Sheet.LastRefreshed;
        public int Status() => Sheet.Status;
        public void Status(int value) => Sheet.Status = value;
        public void ChangeCount(int value) => Sheet.ChangeCount = value;
        public int RowCount() => Sheet.RowCount;
        public int CellCount() => Sheet.CellCount;
        public int FormulaCount() => Sheet.FormulaCount;

        /// <summary>The sheet's row count, sent as LastRow: the registry stores it in ColumnCount (and the column count in RowCount).</summary>
        public int AddInContext() => Sheet.ColumnCount;

        /// <summary>How often the sheet was calculated since the last report, sent as TimesCalculated.</summary>
        public int AddInConstants() => Sheet.ChangeCount;
    }
}
