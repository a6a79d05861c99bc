/*
 * Holds one tuple as an ordered member list, created empty and changed through these methods or
 * the exposed list.
 */
using System.Collections.Generic;

namespace Pelbedex.TM1.MDX
{
    public class Tuple
    {
        private List<Member> members;

        public List<Member> Members
        {
            get { return this.members; }
            private set { this.members = value; }
        }

        public Tuple()
        {
            Members = new List<Member>();
        }

        /// <summary>
        /// Members are appended in enumeration order, and a null sequence throws
        /// ArgumentNullException.
        /// </summary>
        public void AddMembers(IEnumerable<Member> members)
        {
            Members.AddRange(members);
        }

        public void AddMember(Member member)
        {
            Members.Add(member);
        }

        public void ClearMembers()
        {
            Members.Clear();
        }
    }
}
