/*
 * Carries one cell's sheet name, local A1 address and formula text into the analyzer, which keys
 * references by sheet and address and sorts findings by the address.
 */
namespace Pelbedex.TM1.BestPractices
{
    /// <summary>A worksheet cell (sheet name and local address) and its formula.</summary>
    public sealed class FormulaCell
    {
        public FormulaCell()
        {
        }

        public FormulaCell(string sheet, string address, string formula)
        {
            Sheet = sheet;
            Address = address;
            Formula = formula;
        }

        public string Sheet { get; set; }

        public string Address { get; set; }

        public string Formula { get; set; }
    }
}
