/*
 * Recognises defined names that follow the ActiveForm prefix convention, extracts a report
 * identity from data-range names, and deletes convention names whose reference has become a #REF!
 * error. LocalName is the shared core: IsActiveFormName and DataRangeActiveFormId both use it to
 * drop anything before the first matched prefix, such as a sheet qualifier. RemoveBrokenNames
 * finds broken names in one pass, deletes them in a second, and logs each step through AddIn.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;

namespace Pelbedex.TM1.ActiveFormV2
{
    /// <summary>
    /// Central knowledge of the ActiveForm defined-name convention.
    /// </summary>
    public static class ActiveFormNames
    {
        public const string DataRangePrefix = "TM1RPTDATARNG";
        public const string ColumnRangePrefix = "TM1RPTCOLUMNRNG";
        public const string FormatRangeName = "TM1RPTFMTRNG";
        public const string FormatIdColumnName = "TM1RPTFMTIDCOL";
        public const string CrossDrillMarker = "_CD_";

        /// <summary>
        /// LocalName tries these in array order, so when a name contains several prefixes, the
        /// earlier entry here decides where the local name starts.
        /// </summary>
        private static readonly string[] RecognisedPrefixes =
        {
            DataRangePrefix,
            ColumnRangePrefix,
            FormatRangeName,
            FormatIdColumnName,
        };

        /// <summary>
        /// True if the defined name belongs to the ActiveForm convention.
        /// </summary>
        public static bool IsActiveFormName(string fullName)
        {
            return LocalName(fullName) != null;
        }

        /// <summary>
        /// True if this is a data-range name and not a column-range name.
        /// </summary>
        public static bool IsDataRangeName(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                return false;
            }
            // Both checks are plain substring searches, so "Sheet1!TM1RPTDATARNGABC" qualifies,
            // but any name that also contains the column prefix is rejected.
            return fullName.IndexOf(DataRangePrefix, StringComparison.Ordinal) >= 0
                   && fullName.IndexOf(ColumnRangePrefix, StringComparison.Ordinal) < 0;
        }

        /// <summary>
        /// The per-report identity, or null if the name is not a data range.
        /// The identity is everything after the data-range prefix.
        /// </summary>
        public static string DataRangeActiveFormId(string fullName)
        {
            if (!IsDataRangeName(fullName))
            {
                return null;
            }
            // IsDataRangeName has confirmed that the data prefix is present, and LocalName tries
            // that prefix first, so local is non-null and starts with it.
            string local = LocalName(fullName);
            // Example: "Sheet1!TM1RPTDATARNGABC" gives the local name "TM1RPTDATARNGABC" and the
            // identity "ABC".
            string identity = local.Substring(DataRangePrefix.Length);
            // A name that ends right at the prefix leaves an empty identity, which is reported as
            // null.
            if (identity.Length <= 0)
            {
                return null;
            }
            return identity;
        }

        /// <summary>The name from its first recognised ActiveForm prefix on, or null.</summary>
        public static string LocalName(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                return null;
            }
            foreach (string candidate in RecognisedPrefixes)
            {
                int index = fullName.IndexOf(candidate, StringComparison.Ordinal);
                if (index >= 0)
                {
                    return fullName.Substring(index);
                }
            }
            return null;
        }

        private const string RefersToError = "#REF!";

        /// <summary>
        /// True when the defined name points at deleted cells.
        /// </summary>
        public static bool RefersToDeletedCells(string refersTo)
        {
            if (string.IsNullOrEmpty(refersTo))
            {
                return false;
            }
            // The error text may appear anywhere in the formula, in any case.
            return refersTo.IndexOf(RefersToError, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Deletes the sheet's ActiveForm defined names that refer to deleted cells.
        /// Returns the local names that were removed.
        /// </summary>
        public static List<string> RemoveBrokenNames(Worksheet sheet)
        {
            List<string> cleared = new List<string>();
            if (sheet == null)
            {
                return cleared;
            }

            // Deletion waits for the second loop, so the sheet's Names collection is not changed
            // while it is being enumerated.
            List<Name> broken = new List<Name>();
            try
            {
                foreach (Name name in sheet.Names)
                {
                    // A name that cannot be read is logged at debug level and skipped, and the
                    // scan goes on.
                    try
                    {
                        // A RefersTo value that is not a string becomes null and is treated as not
                        // broken.
                        if (IsActiveFormName(name.Name)
                            && RefersToDeletedCells(name.RefersTo as string))
                        {
                            broken.Add(name);
                        }
                    }
                    catch (Exception ex)
                    {
                        AddIn.Debug(ex, "RemoveBrokenNames - reading a defined name json={0}", sheet.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                // If enumeration itself fails, nothing is deleted and an empty list is returned.
                AddIn.Error(ex, "RemoveBrokenNames - json={0}", sheet.Name);
                return cleared;
            }

            foreach (Name name in broken)
            {
                // This is declared outside the try so the error log can show it; it stays null if
                // reading the name throws.
                string localName = null;
                try
                {
                    localName = LocalName(name.Name);
                    AddIn.Warn("Removing broken defined name {1} from json={0}", sheet.Name, localName);
                    name.Delete();
                    // A name is listed only after its Delete succeeds, so the result holds just
                    // the names that were actually removed.
                    cleared.Add(localName);
                }
                catch (Exception ex)
                {
                    AddIn.Error(ex, "RemoveBrokenNames - json={0} localname={1}", sheet.Name, localName);
                }
            }
            return cleared;
        }
    }
}
