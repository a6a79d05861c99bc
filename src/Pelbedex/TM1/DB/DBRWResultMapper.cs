/*
 * Hands returned cell values to formulas by position, in the collection's enumeration order,
 * completing each formula's task and those of its duplicates.
 */
using Pelbedex.TM1.API;
using System.Collections.Generic;

namespace Pelbedex.TM1.DB
{
    public static class DBRWResultMapper
    {
        public static bool TryPopulate(ICollection<DBFormula> queryDbs, Cell[] cells, out int populatedCount)
        {
            populatedCount = 0;

            // Returns false without touching any formula when either input is null, the counts
            // differ or nothing came back.
            if (queryDbs == null || cells == null || cells.Length != queryDbs.Count || cells.Length == 0)
            {
                return false;
            }

            var i = 0;
            foreach (DBFormula inputDB in queryDbs)
            {
                inputDB.Result = cells[i].Value == null ? 0 : cells[i].Value;
                inputDB.TCS.TrySetResult(inputDB.Result);
                // The count includes duplicates, so it can exceed cells.Length.
                populatedCount++;

                if (inputDB.Others != null)
                {
                    foreach (var item in inputDB.Others)
                    {
                        item.Result = inputDB.Result;
                        item.TCS.TrySetResult(item.Result);
                        populatedCount++;
                    }
                }

                i++;
            }

            return true;
        }
    }
}
