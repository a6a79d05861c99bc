/*
 * The spreading methods that the spreading dialog offers, each with the code it puts into the
 * spreading command: P proportional, S equal, R repeat, LS equal over the leaves, RP proportional to
 * a reference cell, C clear.
 */
using System.Collections.Generic;

namespace Pelbedex.TM1.DataSpreading
{
    public static class DataSpreadOptions
    {
        public static List<DataSpreadOption> GetOptions()
        {
            return new List<DataSpreadOption>
            {
                new DataSpreadOption { Name = "Proportional spread", Code = "P", UpdateAction = 0, Direction = new Direction(false, false, false, false, false, null), Value = 0, ValueLabel = "Value" },
                new DataSpreadOption { Name = "Equal spread", Code = "S", UpdateAction = 0, Direction = new Direction(false, false, false, false, false, null), Value = 0, ValueLabel = "Value" },
                new DataSpreadOption { Name = "Repeat", Code = "R", UpdateAction = 0, Direction = new Direction(false, false, false, false, false, null), Value = 0, ValueLabel = "Value" },
                new DataSpreadOption { Name = "Equal spread over leaves", Code = "LS", UpdateAction = 0, Direction = new Direction(true, null, null, null, null, null), Value = 0, ValueLabel = "Value" },
                new DataSpreadOption { Name = "Relative proportional spread", Code = "RP", Direction = new Direction(true, null, null, null, null, null), Value = 0, ValueLabel = "Value", Reference = new Reference() },
                new DataSpreadOption { Name = "Clear", Code = "C", Direction = new Direction(false, false, false, false, false, null) },
            };
        }
    }
}
