/*
 * Holds one form's worksheet name, address, anchor row and column, identifier, server and query
 * text; only the sheet name and address can change after construction.
 */
namespace Pelbedex.TM1.AF //MDX Form
{
    public class MDXForm
    {
        public string Server { get; private set; }

        public string WorksheetName { get; set; }

        public string Address { get; set; }

        public int Row { get; private set; }

        public int Column { get; private set; }

        public string MDX { get; private set; }

        public string ID { get; private set; }

        /// <summary>
        /// Row and Column are stored as given, with no check against Address.
        /// </summary>
        public MDXForm(string worksheetName, string address, int row, int column, string id, string server, string mdx)
        {
            this.WorksheetName = worksheetName;
            this.Address = address;
            this.Row = row;
            this.Column = column;
            this.ID = id;
            this.Server = server;
            this.MDX = mdx;
        }
    }
}
