/*
 * Lists four zero-suppression settings with the same members, in the same order, as the AF
 * namespace enum of this name.
 */
namespace Pelbedex.TM1.ActiveFormV2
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
