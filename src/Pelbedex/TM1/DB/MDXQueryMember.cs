/*
 * Holds one member of an MDX query: a hierarchy, an element, an index kept as a string, a
 * custom-rollup flag, and a virtual member expression that only the constructor assigns.
 */
using Pelbedex.TM1.API;
using Pelbedex.TM1.AF;
using System.Collections.Concurrent;

namespace Pelbedex.TM1.DB
{
    public class MDXQueryMember
    {
        private string hierarchy;
        private string element;

        public string Hierarchy
        {
            get
            {
                return hierarchy;
            }

            set
            {
                hierarchy = value;
            }
        }

        public string Element
        {
            get
            {
                return element;
            }

            set
            {
                element = value;
            }
        }

        private string index;

        public string Index
        {
            get
            {
                return index;
            }

            set
            {
                index = value;
            }
        }
        private bool isCustomRollup;


        public bool IsCustomRollup
        {
            get
            {
                return isCustomRollup;
            }

            set
            {
                isCustomRollup = value;
            }
        }
        private string virtualMemberExpression;

        public string VirtualMemberExpression
        {
            get
            {
                return virtualMemberExpression;
            }

            // Private, so the expression given at construction cannot be replaced from outside.
            private set
            {
                virtualMemberExpression = value;
            }
        }


        /// <summary>
        /// Shorter form that sets Index to the string "0".
        /// </summary>
        public MDXQueryMember(string hierarchy, string element, bool isCustomRollup, string virtualMemberExpression) : this(hierarchy, element, "0", isCustomRollup, virtualMemberExpression)
        {

        }

        public MDXQueryMember(string hierarchy, string element, string index, bool isCustomRollup, string virtualMemberExpression)
        {
            this.Hierarchy = hierarchy;
            this.Element = element;
            this.Index = index;
            this.IsCustomRollup = isCustomRollup;
            this.VirtualMemberExpression = virtualMemberExpression;
        }

        /// <summary>
        /// Joins hierarchy and element with a colon; hierarchy H and element x give "H:x". Index,
        /// the rollup flag and the virtual expression are left out.
        /// </summary>
        public override string ToString()
        {
            return Hierarchy + ":" + Element;
        }
    }
}
