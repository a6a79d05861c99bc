/*
 * Lists four zero-suppression settings: none, rows only, columns only, or both rows and columns.
 */
namespace Pelbedex.TM1.AF
{
    using Pelbedex.TM1;

    public enum ZeroSuppressionOptions
    {
        NoZeroSuppression,
        ZeroSuppressionOnRow,
        ZeroSuppressionOnColumn,
        ZeroSuppressionOnRowAndColumn
    }
}
