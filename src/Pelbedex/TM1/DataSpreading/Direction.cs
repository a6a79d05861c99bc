/*
 * Records which ways a spread runs. Each side flag is nullable, so an unset side stays distinct
 * from false.
 */
namespace Pelbedex.TM1.DataSpreading
{
    public class Direction
    {
        public bool? Left { get; set; }
        public bool? Right { get; set; }
        public bool? Up { get; set; }
        public bool? Down { get; set; }
        public bool? AllLeaf { get; set; }
        /// <summary>
        /// The only constructor always overwrites this default of true with its noDirection
        /// argument.
        /// </summary>
        public bool NoDirection { get; set; } = true;

        public Direction(bool noDirection, bool? left, bool? right, bool? up, bool? down, bool? allLeaf)
        {
            Left = left;
            Right = right;
            Up = up;
            Down = down;
            AllLeaf = allLeaf;
            NoDirection = noDirection;
        }
    }
}
