/*
 * Enumerates TM1 worksheet function kinds such as DBR, DBRW and SUBNM, plus a NONE member.
 */
namespace Pelbedex.TM1.UDF
{
    public enum FunctionType
    {
        DBR,
        DBRW,
        DBH,
        DBHW,
        SUBNM,
        TM1RPTROW,
        TM1RPTVIEW,
        NONE,
        DBS, DBSW, DBSS, DBSA, DBRA
    }
}
