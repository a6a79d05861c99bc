/*
 * Reads the formula of the cell held in _selectedCell, builds two function lists from it, and
 * passes them to ShowCellAudit on a separate STA background thread.
 */
namespace Pelbedex.TM1
{
    using ExcelDna.Integration;

    public partial class AddIn : IExcelAddIn
    {
        /// <summary>
        /// CellAudit reads this cell's Formula directly, so the field must be set before CellAudit
        /// runs.
        /// </summary>
        public static Microsoft.Office.Interop.Excel.Range _selectedCell;

        public static void CellAudit()
        {
            var lessTokensFunctionsForCellAudit = new System.Collections.Generic.List<string>();
            var appearsInConstantsFunctionsForCellAudit = new System.Collections.Generic.List<string>();
            // Stays false, and both lists stay empty, when the formula starts with none of the
            // four prefixes; ShowCellAudit still runs.
            var isConstant = false;
            if (_selectedCell.Formula.StartsWith("=", System.StringComparison.OrdinalIgnoreCase)
                || _selectedCell.Formula.StartsWith("{=", System.StringComparison.OrdinalIgnoreCase)
                || _selectedCell.Formula.StartsWith("FORMULA_PREFIX_3", System.StringComparison.OrdinalIgnoreCase)
                || _selectedCell.Formula.StartsWith("FORMULA_PREFIX_4", System.StringComparison.OrdinalIgnoreCase))
            {
                var App = ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
                appearsInConstantsFunctionsForCellAudit = FunctionHelper
                    .AppearsInConstantsFunctions(App,
                        _selectedCell.Formula);
                lessTokensFunctionsForCellAudit = FunctionHelper.LessTokensFunctions(
                    _selectedCell.Formula);
                isConstant = true;
            }

            // The closure captures the already filled lists, so the thread sees the finished
            // results.
            var workerThread = new System.Threading.Thread(delegate()
            {
                ShowCellAudit(lessTokensFunctionsForCellAudit, appearsInConstantsFunctionsForCellAudit, isConstant);
            });
            // Apartment state must be set before Start; COM and Windows UI code on this thread
            // require STA.
            workerThread.SetApartmentState(System.Threading.ApartmentState.STA);
            // A background thread does not keep the process alive on shutdown.
            workerThread.IsBackground = true;
            workerThread.Start();
        }
    }
}
