/*
 * Holds plain data for spreading: nullable direction flags with a separate no-direction switch,
 * and a cube name with an observable member list for a cell.
 */
using System;
using System.Collections.ObjectModel;

namespace Pelbedex.TM1.DataSpreading
{
    public class Direction
    {
        bool dnd = true;
        public Boolean? Left { get; set; }
        public Boolean? Right { get; set; }
        public Boolean? Up { get; set; }
        public Boolean? Down { get; set; }
        public Boolean? AllLeaf { get; set; }
        public Boolean NoDirection { get { return dnd; } set { dnd = value; } }

        /// <summary>
        /// Stores every flag as given; nothing checks NoDirection against the four direction flags.
        /// </summary>
        public Direction(bool noDirection, Boolean? left, Boolean? right, Boolean? up, Boolean? down, Boolean? allLeaf)
        {
            Left = left;
            Right = right;
            Up = up;
            Down = down;
            AllLeaf = allLeaf;
            NoDirection = noDirection;
        }
    }

    public class Reference
    {   
        public string Cube { get; set; }

        /// <summary>
        /// Starts empty, so Cell is non-null until a caller assigns null.
        /// </summary>
        public ObservableCollection<Member> Cell { get; set; } = new ObservableCollection<Member>();
    }
}
