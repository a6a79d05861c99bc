/*
 * Lets the user pick one cell from a list of formula cells and returns its address through
 * SelectedAddress after OK. The list box shows one "address - formula" line per cell in the same
 * order as _cells, so a selected index maps straight back to a cell.
 */
using Pelbedex.TM1.BestPractices;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Pelbedex.TM1.UI
{
    public partial class MasterCellPickerDialog : Window
    {
        public string SelectedAddress { get; private set; }

        private readonly List<FormulaCell> _cells;

        public MasterCellPickerDialog(List<FormulaCell> cells, string defaultMaster)
        {
            this.InitializeComponent();
            _cells = cells;

            cellListBox.ItemsSource = cells.Select(c => c.Address + "  -  " + c.Formula).ToList();

            // If defaultMaster is not among the cells, FindIndex returns -1 and the first line is
            // preselected.
            int idx = cells.FindIndex(c => c.Address == defaultMaster);
            cellListBox.SelectedIndex = idx >= 0 ? idx : 0;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Helper.EnableSoftwareRendering(this);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            int idx = cellListBox.SelectedIndex;
            // With no selection, SelectedAddress stays null while DialogResult is still true, so
            // callers check both.
            if (idx >= 0 && idx < _cells.Count)
                SelectedAddress = _cells[idx].Address;
            this.DialogResult = true;
            this.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
