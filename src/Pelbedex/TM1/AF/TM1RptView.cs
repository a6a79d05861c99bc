using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;

namespace Pelbedex.TM1.AF
{
    /// <summary>
    /// A report view hosted in one worksheet cell. Title selections and optional format ranges are
    /// read from the formula arguments, and its columns can be listed in sheet row order.
    /// </summary>
    public class TM1RptView
    {
        /// <summary>
        /// Get/Set the Excel-DNA cell which hosts the tm1ObjectView function.
        /// </summary>
        /// <value>
        /// The cell.
        /// </value>
        public ExcelCell Cell { get; private set; }
        /// <summary>
        /// Get/Set the Excel cell address.
        /// </summary>
        /// <value>
        /// The cell address.
        /// </value>
        public string CellAddress { get; private set; }
        /// <summary>
        /// Get/Set the TM1 instance name.
        /// </summary>
        /// <value>
        /// The TM1 instance.
        /// </value>
        public string Instance { get; private set; }
        /// <summary>
        /// Get/Set the TM1 cube name.
        /// </summary>
        /// <value>
        /// The cube.
        /// </value>
        public string Cube { get; private set; }
        /// <summary>
        /// Get/Set the tm1ObjectView random ID
        /// </summary>
        /// <value>
        /// The ID.
        /// </value>
        public string ID { get; private set; }
        /// <summary>
        /// Get/Set the Zero Suppression Options.
        /// </summary>
        /// <value>
        /// The zero suppression.
        /// </value>
        public ZeroSuppressionOptions ZeroSuppression { get; private set; }
        /// <summary>
        /// Get/Set the Title Slicers.
        /// </summary>
        /// <value>
        /// The titles.
        /// </value>
        public List<Member> Titles { get; private set; }
        /// <summary>
        /// Get/Set The Range range where CF and COMMENT FMTs are stored
        /// </summary>
        public ExcelReference FmtRangeReference { get; private set; }
        /// <summary>
        /// Get/Set The Column range where CF and COMMENT FMTs are stored
        /// </summary>
        public ExcelReference FmtColReference { get; private set; }
        /// <summary>
        /// Get/Set the Filter applied to the report
        /// </summary>
        public string Filter { get; set; }

        /// <summary>
        /// Get/Set the report columns of the view
        /// </summary>
        public List<TM1RptColumn> TM1RptColumn { get; set; }
        /// <summary>
        /// Initializes a new instance of the <see cref="TM1RptView"/> class.
        /// </summary>
        /// <param name="cell">The cell.</param>
        /// <param name="cellAddress">The cell address.</param>
        /// <param name="instance">The instance.</param>
        /// <param name="cube">The cube.</param>
        /// <param name="id">The ID.</param>
        /// <param name="zeroSuppression">The zero suppression.</param>
        /// <param name="arguments">The arguments.</param>
        public TM1RptView(ExcelCell cell, string cellAddress, string instance, string cube, string id, ZeroSuppressionOptions zeroSuppression, Object[] arguments)
        {
            Cell = cell;
            Instance = instance;
            Cube = cube;
            CellAddress = cellAddress;
            ID = id;
            ZeroSuppression = zeroSuppression;
            TM1RptColumn = new List<TM1RptColumn>();
            Titles = new List<Member>();
            AddIn.Debug(Localization.Messages.DebugViewArguments(), CellAddress, arguments.Length);
            // With no arguments, Titles stays empty and both format references stay null.
            if (arguments.Length == 0) return;
            try
            {
                // A null argument throws here. The catch below logs it, leaving Titles empty and
                // the format references null.
                string[] VarArgs = Array.ConvertAll(arguments, c => c.ToString());
                int titles = 0;
                foreach (string argumentString in VarArgs)
                {
                    // Only arguments that start with the localized titles prefix count as titles.
                    // All other arguments are counted later as format arguments.
                    if (argumentString.StartsWith(Localization.Messages.FunctionParamTitles()))
                    {
                        titles++;
                        // The segment before the first ':' is dropped. Two remaining parts reuse
                        // the first part for the first two Member arguments, and three are passed
                        // in order. Any other count, such as a name that contains ':', throws
                        // below.
                        string[] titleArray = argumentString.Split(':').Skip(1).ToArray();

                        Member newTitle = null;
                        if (titleArray.Length == 2)
                        {
                            newTitle = new Member(titleArray[0], titleArray[0], titleArray[1]);
                        }
                        else if (titleArray.Length == 3)
                        {
                            newTitle = new Member(titleArray[0], titleArray[1], titleArray[2]);
                        }
                        else
                        {
                            // This aborts parsing of all remaining arguments. Titles already added
                            // are kept, and the format references stay null.
                            throw new Exception(string.Format(Localization.Messages.ViewTitleCellError(), CellAddress));
                        }
                        Titles.Add(newTitle);
                    }
                }

                // Format ranges are read only when exactly two non-title arguments remain. For
                // example, 5 arguments with 3 titles leave 2.
                int view_fmt_params = arguments.Length - titles;
                if (view_fmt_params == 2)
                {
                    // The last two arguments are taken, so the format ranges must come after the
                    // titles. An argument that is not an ExcelReference becomes null through the
                    // cast.
                    object[] VarFmtArgs = arguments.Skip(Math.Max(0, arguments.Count() - 2)).ToArray();
                    FmtRangeReference = (VarFmtArgs[0] as ExcelReference);
                    FmtColReference = (VarFmtArgs[1] as ExcelReference);
                }
                else
                {
                    // Any other count is logged at debug level only, and the view continues
                    // without format ranges.
                    AddIn.Debug(Localization.Messages.ViewFmtParamError(), CellAddress); //Instead of raising an error, handle the error here and continue. We don't need the formats.
                    FmtRangeReference = null;
                    FmtColReference = null;
                }
            }
            catch (Exception e)
            {
                AddIn.Error(e, Localization.Messages.ViewTitleExtractError(), cellAddress);
            }
        }

        public List<TM1RptColumn> TM1RptColumnOrderedGet()
        {
            // This returns a new list sorted by sheet row and leaves the stored list unchanged.
            // OrderBy is stable, so columns on the same row keep their insertion order.
            return TM1RptColumn.OrderBy(c => c.Cell.Row).ToList();
        }
    }
}
