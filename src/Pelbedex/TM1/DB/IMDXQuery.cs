/*
 * Declares an MDX query contract: ToMDX yields the query text, alongside instance and cube names,
 * two settable flags, DB formulas and a settable hierarchy list.
 */
namespace Pelbedex.TM1.DB
{
    public interface IMDXQuery
    {
        string ToMDX();

        string ID { get; }

        string InstanceName { get; }

        string CubeName { get; }

        bool IgnoreBadTuples { get; set; }

        bool DoNotUseWhere { get; set; }

        System.Collections.Generic.ICollection<DBFormula> DBs { get; }

        System.Collections.Generic.List<Hierarchy> Hierarchies { get; set; }
    }
}
