using System.Windows.Controls;

namespace Pelbedex.TM1.UI
{
    /// <summary>
    /// Text box for a cell reference or a value picked from the sheet; the dialogs read and set it through Value.
    /// </summary>
    public class TextBoxCellPickHint : TextBox
    {
        public string Value
        {
            get { return Text; }
            set { Text = value; }
        }
    }
}
