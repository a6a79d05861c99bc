/*
 * Holds one query axis: an ordered tuple list filled through AddTuple and AddTuples, a hierarchy
 * expression string and a zero-suppression flag fixed at construction.
 */
using System.Collections.Generic;

namespace Pelbedex.TM1.MDX
{
    public class Axis
    {
        private List<Tuple> tuples;
        private string hierarchyExpression;
        private bool zeroSuppression;

        /// <summary>
        /// The getter returns the live list, so changes made through it alter this axis directly.
        /// </summary>
        public List<Tuple> Tuples
        {
            get { return this.tuples; }
            private set { this.tuples = value; }
        }

        public string HierarchyExpression
        {
            get { return hierarchyExpression; }
            private set { hierarchyExpression = value; }
        }

        public bool ZeroSuppression
        {
            get { return zeroSuppression; }
            private set { zeroSuppression = value; }
        }

        public Axis(bool zeroSuppression)
        {
            Tuples = new List<Tuple>();
            ZeroSuppression = zeroSuppression;
        }

        /// <summary>
        /// HierarchyExpression stays null until this is called, while clearing sets it to an empty
        /// string.
        /// </summary>
        public void SetHierarchyExpression(string mdx)
        {
            HierarchyExpression = mdx;
        }

        public void ClearHierarchyExpression(string mdx)
        {
            HierarchyExpression = string.Empty;
        }

        public void AddTuple(Tuple tuple)
        {
            Tuples.Add(tuple);
        }

        /// <summary>
        /// AddRange appends in the given order and throws ArgumentNullException for a null list.
        /// </summary>
        public void AddTuples(List<Tuple> tuples)
        {
            Tuples.AddRange(tuples);
        }

        public void ClearTuples()
        {
            Tuples.Clear();
        }
    }
}
