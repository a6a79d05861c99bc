using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Pelbedex.TM1.BestPractices;

namespace Pelbedex.TM1.UI
{
    public partial class MasterCellPickerDialog : Window
    {
        private readonly List<FormulaCell> _cells;

        public string SelectedAddress { get; private set; }

        public MasterCellPickerDialog(List<FormulaCell> cells, string defaultMaster)
        {
            InitializeComponent();
            _cells = cells;

            ListBoxCells.ItemsSource = cells.Select(c => $"{c.Address}: {c.Formula}").ToList();

            // Falls back to the first row when the default master is not in the list; an empty
            // list leaves the index at -1.
            int defaultIndex = cells.FindIndex(c => c.Address == defaultMaster);
            ListBoxCells.SelectedIndex = defaultIndex >= 0 ? defaultIndex : 0;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Helper.EnableSoftwareRendering(this);
        }

        private void ButtonStep_Click(object sender, RoutedEventArgs e)
        {
            int index = ListBoxCells.SelectedIndex;
            // With nothing selected, OK still closes with a true result but SelectedAddress stays
            // null, so callers must check it.
            if (index >= 0 && index < _cells.Count)
            {
                SelectedAddress = _cells[index].Address;
            }
            DialogResult = true;
            Close();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
