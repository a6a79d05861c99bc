using ExcelDna.Integration;

namespace Pelbedex.TM1
{
    public partial class AddIn : IExcelAddIn
    {
    }
}
