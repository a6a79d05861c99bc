/*
 * Holds two string lists, members and separators, behind plain get/set properties that return and
 * replace the stored list references as they are, with no copying or null checks.
 */
using System.Collections.Generic;

namespace Pelbedex.TM1
{
    public class VirtualConsolidation
    {
        /// <summary>
        /// Neither field has an initializer, so both properties return null until their setter
        /// runs.
        /// </summary>
        private List<string> _members;
        private List<string> _separators;
        public List<string> Members
        {
            get
            {
                return _members;
            }
            set
            {
                _members = value;
            }
        }

        public List<string> Separators
        {
            get
            {
                return _separators;
            }
            set
            {
                _separators = value;
            }
        }
    }
}
