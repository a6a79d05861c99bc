/*
 * Decides from counts alone whether returned cells may bypass per-formula checks or be assigned by
 * position.
 */
using System.Runtime.CompilerServices;

namespace Pelbedex.TM1.DB
{
    public static class DBRWValidationPolicy
    {
        /// <summary>
        /// A null setting blocks skipping, just as true does.
        /// </summary>
        public static bool CanSkipValidation(bool? supportSubsetsInDBRW, int returnedCells, int expectedFormulas)
        {
            return supportSubsetsInDBRW == false && returnedCells == expectedFormulas;
        }

        public static bool CanPopulateByPosition(int validFormulas, int returnedCells)
        {
            return validFormulas == returnedCells;
        }
    }
}
