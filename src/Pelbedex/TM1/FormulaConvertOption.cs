/*
 * Names three formula conversions: TM1 formula to static, TM1 formula to IF formula, and IF
 * formula back to TM1 formula.
 */
namespace Pelbedex.TM1
{
    using Pelbedex.TM1.AF;

    public enum FormulaConvertOption
    {
        TM1FormulaToStatic,
        TM1FormulaToIFFormula,
        IFFormulaToTM1Formula
    }
}
