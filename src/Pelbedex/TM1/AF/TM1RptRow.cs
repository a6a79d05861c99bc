using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelbedex.TM1.AF
{
    /// <summary>
    /// The class defining a reporting row
    /// </summary>
    public class TM1RptRow : IEquatable<TM1RptRow>, IRptItem
    {
        /// <summary>
        /// Rows are equal when their cells have the same address, whatever their dimension, subset
        /// or options.
        /// </summary>
        public bool Equals(TM1RptRow other)
        {
            // A null row is never equal, and the check keeps other.Cell from being read on null.
            if (other == null)
                return false;
            if (this.Cell.Address == other.Cell.Address)
                return true;
            return false;
        }
        /// <summary>
        /// Get/Set the Excel cell
        /// </summary>
        public ExcelCell Cell { get; private set; }
        /// <summary>
        /// Get/Set the MDX from which the TM1 Title Row Dimension subset should be created
        /// </summary>
        public string MDX { get; private set; }
        /// <summary>
        /// Get/Set the TM1 Title Row Dimension
        /// </summary>
        public string Dimension { get; private set; }
        /// <summary>
        /// Get/Set the subset to be used
        /// </summary>
        public string Subset { get; private set; }
        /// <summary>
        /// Get/Set the TM1 Title Row Dimension Hierarchy
        /// </summary>
        public string Hierarchy { get; private set; }
        /// <summary>
        /// Get/Set the TM1 Title Row Dimension Aliases
        /// </summary>
        public string Alias { get; private set; }
        /// <summary>
        /// Get/Set the Exabove property on the TM1 Title Row Subset Creation
        /// </summary>
        public bool Exabove { get; private set; }
        /// <summary>
        /// The tm1ObjectView that the Title Row Dimension belongs to
        /// </summary>
        public TM1RptView TM1RptView { get; private set; }
        /// <summary>
        /// Get/Set the subset elements
        /// </summary>
        /// <value>
        /// The subset elements.
        /// </value>
        public List<string> Elements { get; set; }

        /// <summary>
        /// This holds the list passed to the constructor as given, not a copy, so later changes the
        /// caller makes to that list show here. It is null when the caller passes null.
        /// </summary>
        public List<string> SubElements { get; private set; }
        /// <summary>
        /// Get/Set the Name of the Datarange to which the Title Row Dimension belongs
        /// </summary>
        public string DataRangeName { get; private set; }
        /// <summary>
        /// Get the Indent state.
        /// </summary>
        public bool Indent { get; private set; }
        /// <summary>
        /// Get the Drill state.
        /// </summary>
        public bool Drill { get; private set; }
        /// <summary>
        /// The constructor
        /// </summary>
        /// <param name="viewID">The title row dimension DataRangeName</param>
        /// <param name="cell">The Excel cell</param>
        /// <param name="tm1RptView">The Title Row Dimension reportInformation</param>
        /// <param name="dimension">The TM1 Dimension</param>
        /// <param name="hierarchy">The TM1 Hierarchy</param>
        /// <param name="mdx">The Std MDX</param>
        /// <param name="subset">The name of a subset to use</param>
        /// <param name="alias">The TM1 Alias</param>
        /// <param name="subelements">The Sub-Elements</param>
        /// <param name="exabove">The Exabove state</param>
        /// <param name="indent">The Indent state</param>
        /// <param name="drill">The Drill state</param>
        public TM1RptRow(string viewID, ExcelCell cell, TM1RptView tm1RptView, string dimension, string hierarchy, string mdx, string subset, string alias, List<string> subelements, bool exabove, bool indent, bool drill)
        {
            // The viewID argument is stored as the data range name that ties this row to its view.
            DataRangeName = viewID;
            Cell = cell;
            TM1RptView = tm1RptView;
            MDX = mdx;
            Subset = subset;
            Dimension = dimension;
            Hierarchy = hierarchy;
            // Elements always starts empty and is not filled from subelements. It is filled later
            // through its public setter or the list itself.
            Elements = new List<string>();
            Alias = alias;
            SubElements = subelements;
            Exabove = exabove;
            Indent = indent;
            Drill = drill;
        }
    }
}
