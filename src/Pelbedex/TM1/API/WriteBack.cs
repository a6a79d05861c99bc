/*
 * What the client writes to cubes: a cell formula seen through IDB (its instance, cube, member
 * tuple and value), the data-spreading request with tuples of [dimension].[hierarchy].[element]
 * names, and the per-request statuses of a $batch answer.
 */
using System.Collections.Generic;

namespace Pelbedex.TM1
{
    public interface IMember
    {
        string Dimension { get; }

        string Hierarchy { get; }

        string Element { get; }

        string HierarchyExpression { get; }

        bool IsCustomRollup { get; }
    }
}

namespace Pelbedex.TM1.API
{
    public interface IDB
    {
        string Instance { get; }

        string Cube { get; }

        IMember[] Tuple { get; }

        object Value { get; }
    }

    public class TM1Tuple
    {
        public List<string> Tuple { get; set; }
    }

    public class TM1CellUpdateRequest
    {
        /// <summary>
        /// Cube name, bare or in brackets.
        /// </summary>
        public string Cube { get; set; }

        public List<TM1Tuple> Cells { get; set; }

        /// <summary>
        /// The value or spreading command.
        /// </summary>
        public string Value { get; set; }

        public string ReferenceCube { get; set; }

        public List<string> ReferenceCell { get; set; }
    }

    /// <summary>
    /// The answer to a JSON $batch request, one response per request in request order.
    /// </summary>
    public class ResponseBody
    {
        public BatchResponse[] responses { get; set; }
    }

    public class BatchResponse
    {
        public int status { get; set; }
    }
}
