/*
 * The formulas whose audit shows a query (its MDX and timings): the DB() style formulas.
 */
namespace Pelbedex.TM1.DB
{
    public static partial class CellAuditQuery
    {
        public static bool IsOfType(string formula)
        {
            return IsDBFormula(formula);
        }
    }
}
