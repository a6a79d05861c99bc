/*
 * Plain holder for two string lists that callers set and read directly; nothing here checks or
 * links their lengths.
 */
using System.Collections.Generic;

namespace Pelbedex.TM1
{
    public class VirtualConsolidation
    {

        /// <summary>
        /// Null until assigned, and the getter returns the stored list itself.
        /// </summary>
        private List<string> _Members;
        public List<string> Members
        {
            get { return _Members; }
            set { _Members = value; }
        }

        private List<string> _Separators;
        public List<string> Separators
        {
            get { return _Separators; }
            set { _Separators = value; }
        }
    }
}
