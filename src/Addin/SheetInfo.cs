/*
 * Holds one worksheet's tracking data as a plain mutable record. WorkbookRegistry fills it when a
 * workbook is registered, rebuilds it in place when the sheet is saved, and sets the activity
 * fields on the first open after that. It has no logic of its own, so every rule about its values
 * lives in the registry.
 */
using System;

namespace Addin
{
    class SheetInfo : SheetInfoAccessors
    {
        private String sheetName;

        private String cubeName;

        private String viewName;

        private String viewOwner;

        private String elementKey;

        /// <summary>
        /// Holds the sheet type reported by SheetInspector. Sheets whose type equals Labels.Text13
        /// are left out of the registry's active-sheet count.
        /// </summary>
        private String elementFilter;

        private String owner;

        private System.DateTime lastActivated;

        private String lastUser;

        private System.DateTime lastRefreshed;

        /// <summary>
        /// Starts at 0 and is 1 for the sheet that was active when its workbook was registered. It
        /// is also 1 after every save refresh, which resets it to 0 and then adds one.
        /// </summary>
        private int status;

        /// <summary>
        /// Reset to 0 on every rebuild. The first open afterwards raises it to 1, and later opens
        /// leave it alone because they only act while it is 0.
        /// </summary>
        private int changeCount;

        private int rowCount;

        private int columnCount;

        private int cellCount;

        /// <summary>
        /// Set from the inspector's pivot table count.
        /// </summary>
        private int formulaCount;

        public string SheetName
        {
            get { return sheetName; }
            set { sheetName = value; }
        }

        public string CubeName
        {
            get { return cubeName; }
            set { cubeName = value; }
        }

        public string ViewName
        {
            get { return viewName; }
            set { viewName = value; }
        }

        public string ViewOwner
        {
            get { return viewOwner; }
            set { viewOwner = value; }
        }

        public string ElementKey
        {
            get { return elementKey; }
            set { elementKey = value; }
        }

        public string ElementFilter
        {
            get { return elementFilter; }
            set { elementFilter = value; }
        }

        public string Owner
        {
            get { return owner; }
            set { owner = value; }
        }

        public System.DateTime LastActivated
        {
            get { return lastActivated; }
            set { lastActivated = value; }
        }

        public string LastUser
        {
            get { return lastUser; }
            set { lastUser = value; }
        }

        public DateTime LastRefreshed
        {
            get { return lastRefreshed; }
            set { lastRefreshed = value; }
        }

        public int Status
        {
            get { return status; }
            set { status = value; }
        }

        public int ChangeCount
        {
            get { return changeCount; }
            set { changeCount = value; }
        }

        public int RowCount
        {
            get { return rowCount; }
            set { rowCount = value; }
        }

        public int ColumnCount
        {
            get { return columnCount; }
            set { columnCount = value; }
        }

        public int CellCount
        {
            get { return cellCount; }
            set { cellCount = value; }
        }

        public int FormulaCount
        {
            get { return formulaCount; }
            set { formulaCount = value; }
        }
    }
}
