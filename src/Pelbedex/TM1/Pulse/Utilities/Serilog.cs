/*
 * Two plain data holders with public fields and no behaviour: a workbook-level record whose Sheets
 * list carries one WorksheetLog per worksheet.
 */
using System;
using System.Collections.Generic;

namespace Pelbedex.TM1.Pulse.Utilities
{
    /// <summary>
    /// No field has an initializer, so the lists start null and the numeric fields start at zero
    /// until a caller assigns them.
    /// </summary>
    public class WorkbookLog
    {
        public string SessionID;
        public string Path;
        public string ComputerName;
        public string UserName;

        public string CalculationMode;
        public int SheetCount;
        public int TM1SheetCount;
        public int FileSize;

        public string Action;
        /// <summary>
        /// The date fields are plain strings, so their format depends on whatever code fills them;
        /// nothing here parses or checks them.
        /// </summary>
        public string DateOpened;
        public string DateModified;
        public string DateClosed;

        public string Type;
        public string ID;
        public string OldPath;
        public string TM1ServerName;
        public List<string> TM1Logins;

        public bool HasPassword;
        public bool HasVBAProject;
        public bool HasExternalLinks;
        public bool IsTM1;
        public int VersionID;
        public string ExtendVersion;
        public int NotUseHashCode;
        public float RefreshTime;
        public string PathType;


        /// <summary>
        /// Null until assigned; each entry describes one sheet of this workbook.
        /// </summary>
        public List<WorksheetLog> Sheets;
    }

    public class WorksheetLog
    {
        public string CubeName;
        public string LastActivatedPerson;
        public string LastActivatedTime;
        public string LastCalculatedPerson;
        public string LastCalculatedTime;
        public int LastColumn;
        public int LastRow;
        public int NumberOfCells;
        public string ServerName;
        public string SheetName;
        public string SheetType;
        public int TimesActivated;
        public int TimesCalculated;
        public string TM1UserName;
        public int PivotTableCount;
        public float RefreshTime;

        public int TM1Cubes;
        public int TM1Cells;
        public int TM1MdxCount;
        /// <summary>
        /// The average, minimum and maximum are stored separately, and nothing here ties them to
        /// TM1MdxCount.
        /// </summary>
        public float TM1MdxResponseTimeAvg;
        public float TM1MdxResponseTimeMin;
        public float TM1MdxResponseTimeMax;
        public int TM1DBRs;
        public int TM1DBRAs;
        public int TM1SUBNMs;
        public int TM1Views;
        public int TM1ActiveForms;

    }
    
}
