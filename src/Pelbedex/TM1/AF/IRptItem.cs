/*
 * Declares a report-item contract whose only member is a read-only ExcelCell property.
 */
namespace Pelbedex.TM1.AF
{
    using Pelbedex.TM1;

    public interface IRptItem
    {
        ExcelCell Cell { get; }
    }
}
