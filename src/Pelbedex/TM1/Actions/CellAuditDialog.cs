/*
 * Which formulas the cell audit opens in its audit window (MainWindow) rather than in the editor:
 * the cube-read and DEFINECALC formulas.
 */
using Pelbedex.TM1.DB;

namespace Pelbedex.TM1.Actions
{
    public static class CellAuditDialog
    {
        public static bool IsOfType(string formula)
        {
            return CellAuditQuery.IsDBFormula(formula) || CellAuditQuery.IsDefineCalcFormula(formula);
        }
    }
}
