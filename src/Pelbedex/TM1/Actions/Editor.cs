/*
 * The cell editor window: the selected cell's address and its formula.
 */
using System.Windows;
using System.Windows.Controls;

namespace Pelbedex.TM1.Actions
{
    public class Editor : Window
    {
        public TextBox FormulaText;

        public Editor(string formula, string address, Window owner)
        {
            Title = address;
            Width = 700;
            SizeToContent = SizeToContent.Height;
            FormulaText = new TextBox { Text = formula, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10) };
            Content = FormulaText;
        }
    }
}
