// Stand-in for Excel-DNA's ExcelDna.Integration.Rtd namespace, which the add-in imports without using a type of it.
namespace ExcelDna.Integration.Rtd
{
    internal static class Namespace
    {
    }
}
