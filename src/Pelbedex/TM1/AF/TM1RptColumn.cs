/*
 * Holds one column item of a report view: its worksheet cell, owning view, dimension, hierarchy,
 * subset, MDX, alias, sub-elements, and the Exabove and Drill flags. All of these are set once by
 * the constructor and are read-only to other code. Elements and Value stay open for callers to
 * fill afterwards. Two columns count as equal when their cells share an address.
 */
using System;
using System.Collections.Generic;

namespace Pelbedex.TM1.AF
{
    public class TM1RptColumn : IEquatable<TM1RptColumn>, IRptItem
    {
        //private
        private ExcelCell _Cell;
        private string _MDX;
        private string _Dimension;
        private string _Subset;
        private string _Hierarchy;
        private string _Alias;
        private bool _Exabove;
        private TM1RptView _TM1RptView;
        private List<String> _Elements;
        private string[] _SubElements;
        private bool _Drill;
        private object _Value;

        /// <summary>
        /// Only Cell.Address is compared, so two columns in the same cell are equal even if their
        /// dimension or MDX differ; a null other throws when its Cell is read.
        /// </summary>
        public bool Equals(TM1RptColumn other)
        {
            if (this.Cell.Address == other.Cell.Address)
                return true;
            else
                return false;
        }

        public ExcelCell Cell { get { return this._Cell; } private set { this._Cell = value; } }
        public string MDX { get { return this._MDX; } private set { this._MDX = value; } }
        public string Dimension { get { return this._Dimension; } private set { this._Dimension = value; } }
        public string Subset { get { return this._Subset; } private set { this._Subset = value; } }
        public string Hierarchy { get { return this._Hierarchy; } private set { this._Hierarchy = value; } }
        public string Alias { get { return this._Alias; } private set { this._Alias = value; } }
        public bool Exabove { get { return this._Exabove; } private set { this._Exabove = value; } }
        public TM1RptView TM1RptView { get { return this._TM1RptView; } private set { this._TM1RptView = value; } }
        /// <summary>
        /// Unlike most properties here, the setter is public, so callers may replace the whole list
        /// rather than only add to it.
        /// </summary>
        public List<String> Elements { get { return this._Elements; } set { this._Elements = value; } }
        public string[] SubElements { get { return this._SubElements; } private set { this._SubElements = value; } }
        public bool Drill { get { return this._Drill; } private set { this._Drill = value; } }
        public object Value { get { return this._Value; } set { this._Value = value; } }

        public TM1RptColumn(ExcelCell cell, TM1RptView tm1RptView, string dimension, string hierarchy, string mdx, string subset, string alias, string[] subelements, bool exabove, bool drill)
        {

            this.Cell = cell;
            this.TM1RptView = tm1RptView;
            this.MDX = mdx;
            this.Subset = subset;
            this.Dimension = dimension;
            this.Hierarchy = hierarchy;
            // Elements always starts as an empty list, while subelements is stored exactly as
            // passed, including null.
            this.Elements = new List<string>();
            this.Alias = alias;
            this.SubElements = subelements;
            this.Exabove = exabove;
            this.Drill = drill;
        }

    }
}
