/*
 * Public fields here give the JSON shape of one workbook report and its per-sheet entries.
 * Newtonsoft.Json serializes public fields by default, so renaming a field changes the key the
 * server receives.
 */
using System;
using System.Collections.Generic;

namespace Pelbedex.TM1.Pulse.Utilities
{
    /// <summary>
    /// One workbook report, filled by BuildJsonLog from a TransferRecord; RefreshTime and PathType
    /// are left at their defaults.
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
        public string DateOpened;
        public string DateModified;
        public string DateClosed;
        public string Type;

        public string ID; //File ID
        public string OldPath; //Old File path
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
        
        public List<WorksheetLog> Sheets;
    }

    /// <summary>
    /// One entry in WorkbookLog.Sheets per worksheet record, filled by BuildJsonLog.
    /// </summary>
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
        /// <summary>
        /// BuildJsonLog sets none of the fields from here down, so they always serialize as zero.
        /// </summary>
        public float RefreshTime;
        public int TM1Cubes;
        public int TM1Cells;
        public int TM1MdxCount;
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
