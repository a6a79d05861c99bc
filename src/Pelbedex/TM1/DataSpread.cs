/*
 * Reads a spreading command typed into a cell: a method code (P proportional, RP relative
 * proportional, S or LS equal, R repeat, C clear), an optional + add, ~ subtract or * multiply, the
 * directions (L or <, R or >, U or ^, D or |; none = the cell itself) and the number, e.g. P100,
 * S+RD50, C.
 */
using System.Text.RegularExpressions;

namespace Pelbedex.TM1
{
    public static class DataSpread
    {
        private static readonly Regex Operator = new Regex(@"^(RP|LS|P|S|R|C)([+~*]?)(\(1\)|[LRUD<>^|]*)(-?\d*\.?\d*)$", RegexOptions.IgnoreCase);

        public class Direction
        {
            public bool IsUp { get; set; }
            public bool IsDown { get; set; }
            public bool IsLeft { get; set; }
            public bool IsRight { get; set; }
            public bool IsNone => !IsUp && !IsDown && !IsLeft && !IsRight;
        }

        public static bool IsDataSpreadOperator(string value)
        {
            return value != null && Operator.IsMatch(value.Trim());
        }

        public static Direction ExtractSpreadDirection(string value)
        {
            string arrows = Operator.Match(value.Trim()).Groups[3].Value.ToUpperInvariant();
            return new Direction
            {
                IsLeft = arrows.Contains("L") || arrows.Contains("<"),
                IsRight = arrows.Contains("R") || arrows.Contains(">"),
                IsUp = arrows.Contains("U") || arrows.Contains("^"),
                IsDown = arrows.Contains("D") || arrows.Contains("|"),
            };
        }
    }
}
