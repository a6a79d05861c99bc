/*
 * Names of the worksheet functions whose cells the write-back reads and rewrites.
 */
namespace Pelbedex.TM1
{
    public static class Formula
    {
        public const string DBR = "DBR";
    }

    public static class TM1CubeFormulaElement
    {
        public const string DGET = "=DGET(";
        public const string DGETV = "=DGETV(";
    }

    /// <summary>What the add-in recalculates after a write-back (setting RefreshOnWriteback).</summary>
    public enum WriteBackRefreshType
    {
        None = 0,
        DataOnly = 1,
        FullRecalculation = 2
    }
}
