using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Office.Interop.Excel;
using Pelbedex.TM1.BestPractices;
using Action = System.Action;
using Application = Microsoft.Office.Interop.Excel.Application;
using Window = System.Windows.Window;

namespace Pelbedex.TM1.UI
{
    /// <summary>
    /// Lets the user step through a worksheet's best practice issues and fix them.
    /// </summary>
    public partial class BestPracticeReviewerDialog : Window
    {
        /// <summary>
        /// Only one review dialog is kept open; Open closes the previous one before starting
        /// another.
        /// </summary>
        private static BestPracticeReviewerDialog _currentInstance; // Remember the last opened dialog

        /// <summary>
        /// Returns the number of anomalies found, or 0 when there is no sheet or nothing to review,
        /// in which case no dialog is shown.
        /// </summary>
        public static int Open(Worksheet sheet)
        {
            if (sheet == null)
            {
                return 0;
            }

            var cells = ExtractFormulaCells(sheet);
            var anomalies = BestPracticeAnalyzer.AnalyzeAnomalies(cells);

            if (anomalies.Count == 0)
            {
                return 0;
            }

            var app = sheet.Application;

            var existing = _currentInstance;
            if (existing != null)
            {
                // The previous dialog runs on its own thread, so it has to be closed through its
                // own dispatcher, not directly.
                try { existing.Dispatcher.BeginInvoke(new Action(() => existing.Close())); }
                catch (Exception ex) { AddIn.Error(ex, "Closing the previous BestPracticeReviewerDialog."); }
            }

            // The dialog gets its own STA thread with a message loop, so Open returns the count at
            // once and the host's calling thread is not blocked while the review is open.
            var thread = new Thread(() =>
            {
                var dialog = new BestPracticeReviewerDialog(sheet, app, anomalies);
                _currentInstance = dialog;
                dialog.Closed += (_, __) =>
                {
                    // A newer dialog may already have replaced this one, and it must not be
                    // cleared here.
                    if (ReferenceEquals(_currentInstance, dialog)) _currentInstance = null;
                };
                dialog.Topmost = true;
                dialog.ShowDialog();
                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvokeShutdown(
                    System.Windows.Threading.DispatcherPriority.Background);
                System.Windows.Threading.Dispatcher.Run();
            });

            thread.SetApartmentState(ApartmentState.STA);
            // As a background thread, it does not keep the process alive when the host shuts down.
            thread.IsBackground = true;
            thread.Start();

            return anomalies.Count;
        }

        /// <summary>
        /// Row and column indexes in the formula array are 1-based, so the cell at array [2,3] of a
        /// used range starting at B5 is D6.
        /// </summary>
        private static List<FormulaCell> ExtractFormulaCells(Worksheet d)
        {
            var cells = new List<FormulaCell>();
            var usedRange = d.UsedRange;
            int startRow = usedRange.Row;
            int startCol = usedRange.Column;

            // Cells without a formula come back as empty strings and are skipped, so only
            // non-empty entries become FormulaCells.
            object formulas = usedRange.Formula;

            // A single-cell used range comes back as a plain string, not an object[,] array.
            if (!(formulas is object[,]) && formulas is string singlePlan)
            {
                if (!string.IsNullOrEmpty(singlePlan))
                {
                    string address = $"{Helper.NumberToColumnLetter(startCol)}{startRow}";
                    cells.Add(new FormulaCell(d.Name, address, singlePlan));
                }

                return cells;
            }

            if (formulas is object[,] array)
            {
                int rows = array.GetLength(0);
                int cols = array.GetLength(1);

                for (int i = 1; i <= rows; i++)
                {
                    for (int j = 1; j <= cols; j++)
                    {
                        if (array[i, j] is string formula && !string.IsNullOrEmpty(formula))
                        {
                            int row = startRow + i - 1; // Adjust for actual sheet row
                            int col = startCol + j - 1; // Adjust for actual sheet column

                            string address = $"{Helper.NumberToColumnLetter(col)}{row}";
                            cells.Add(new FormulaCell(d.Name, address, formula));
                        }
                    }
                }
            }

            return cells;
        }

        // Ordered flat list of tree nodes, built in the same iteration order as _flatAnomalies,
        // so the tree selection can be driven by the navigation index.
        private readonly List<TreeViewItem> _itemByAnomaly = new List<TreeViewItem>();
        // Owns every cell-highlight style this dialog applies while reviewing.
        private readonly HighlightSession _highlight = new HighlightSession();
        private readonly Worksheet _sheet;
        private readonly Application _excel;
        private List<AnomalyGroup> _groups;
        private List<Anomaly> _flatAnomalies;
        /// <summary>
        /// -1 means no anomaly is shown; every handler checks the range before indexing
        /// _flatAnomalies.
        /// </summary>
        private int _currentIndex = -1;
        /// <summary>
        /// Set while the tree is selected from code, so SelectedItemChanged does not call
        /// NavigateTo again.
        /// </summary>
        private bool _suppressTreeSelection;

        public BestPracticeReviewerDialog(Worksheet sheet, Application app, List<Anomaly> anomalies)
        {
            InitializeComponent();
            _sheet = sheet;
            _excel = app;
            LoadAnomalies(anomalies);
        }

        private void LoadAnomalies(List<Anomaly> anomalies)
        {
            _groups = BestPracticeAnalyzer.GroupAnomalies(anomalies);
            _flatAnomalies = _groups.SelectMany(g => g.Anomalies).ToList();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Helper.EnableSoftwareRendering(this);
            PopulateTree();
            NavigateTo(0);
        }

        private void PopulateTree()
        {
            TreeAnomalies.Items.Clear();
            _itemByAnomaly.Clear();
            int flatIndex = 0;
            foreach (var group in _groups)
            {
                var groupNode = new TreeViewItem
                {
                    Header = $"{group.Rule} ({group.Anomalies.Count})",
                    IsExpanded = true,
                    FontWeight = FontWeights.Bold
                };

                foreach (var anomaly in group.Anomalies)
                {
                    var anomalyNode = new TreeViewItem
                    {
                        Header = string.Join(", ", anomaly.Cells.Select(c => c.Address)),
                        Tag = flatIndex,
                        FontWeight = FontWeights.Normal
                    };

                    _itemByAnomaly.Add(anomalyNode);
                    groupNode.Items.Add(anomalyNode);
                    flatIndex++;
                }

                TreeAnomalies.Items.Add(groupNode);
            }
        }

        private void TreeAnomalies_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (_suppressTreeSelection)
            {
                return;
            }

            // Group nodes have no Tag, so selecting one does not navigate.
            if (e.NewValue is TreeViewItem selected && selected.Tag is int anomalyIndex)
            {
                NavigateTo(anomalyIndex);
            }
        }

        private void NavigateTo(int index)
        {
            if (_flatAnomalies.Count == 0)
            {
                return;
            }

            // Out-of-range indexes are clamped, so Previous on the first item and Next on the last
            // stay where they are.
            if (index < 0) index = 0;
            if (index > _flatAnomalies.Count - 1) index = _flatAnomalies.Count - 1;

            _currentIndex = index;
            var current = _flatAnomalies[_currentIndex];

            try
            {
                // Sheet access goes through RunAsMacro and is waited on, so the labels below are
                // updated only after the highlight attempt, even if it failed.
                Helper.RunAsMacro<bool>(() => HighlightAnomaly(current)).Wait();
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, "Failed to navigate to the selected best practice issue.");
            }

            TextBlockCounter.Text = $"Anomaly {_currentIndex + 1} of {_flatAnomalies.Count}";
            TextBlockRule.Text = current.Rule;
            ListBoxCells.ItemsSource = current.Cells.Select(c => $"{c.Address}: {c.Formula}").ToList();

            ButtonPrevious.IsEnabled = _currentIndex > 0;
            ButtonNext.IsEnabled = _currentIndex < _flatAnomalies.Count - 1;

            UpdateFixButton(current.Rule);
            // Keeps the tree in step with keyboard and button navigation.
            SelectTreeItem(_currentIndex);
        }

        /// <summary>
        /// Selects the tree node for the given flat (navigation) index. The tree is built in the
        /// same order as the flat list, so the anomaly at flat index N is the N-th item
        /// stored in <c>_itemByAnomaly</c>.
        /// </summary>
        private void SelectTreeItem(int flatIndex)
        {
            if (flatIndex < 0 || flatIndex >= _itemByAnomaly.Count)
            {
                return;
            }

            // The finally clears the flag even if selecting or scrolling throws, so later tree
            // clicks still navigate.
            _suppressTreeSelection = true;
            try
            {
                var target = _itemByAnomaly[flatIndex];
                target.IsSelected = true;
                target.BringIntoView();
            }
            finally
            {
                _suppressTreeSelection = false;
            }
        }

        /// <summary>
        /// Switches the Fix button label and visibility based on the currently selected
        /// anomaly's rule; for any other rule the button is hidden.
        /// </summary>
        private void UpdateFixButton(string rule)
        {
            if (rule == BestPracticeAnalyzer.DbrWhereDbrwAvailable || rule == BestPracticeAnalyzer.PerformanceSwitchToDbrw)
            {
                ButtonFix.Content = "Switch Dbr to Dbrw";
                ButtonFix.Visibility = Visibility.Visible;
            }
            else if (rule == BestPracticeAnalyzer.PerformanceSwitchToDbrsw)
            {
                ButtonFix.Content = "Switch Dbrw to Dbr";
                ButtonFix.Visibility = Visibility.Visible;
            }
            else if (rule == BestPracticeAnalyzer.MultipleMasterLikeCells)
            {
                ButtonFix.Content = "Clear all but 1 Master";
                ButtonFix.Visibility = Visibility.Visible;
            }
            else
            {
                ButtonFix.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Applies the fix behind the Fix button for the currently selected anomaly,
        /// matching the button's current label.
        /// </summary>
        private void ButtonFix_Click(object sender, RoutedEventArgs e)
        {
            // _currentIndex is -1 once a refresh finds no anomalies, and then there is nothing to
            // fix.
            if (_currentIndex < 0 || _currentIndex >= _flatAnomalies.Count)
            {
                return;
            }

            var current = _flatAnomalies[_currentIndex];

            if (current.Rule == BestPracticeAnalyzer.DbrWhereDbrwAvailable || current.Rule == BestPracticeAnalyzer.PerformanceSwitchToDbrw)
            {
                ApplyClearMastersFix(current);
            }
            else if (current.Rule == BestPracticeAnalyzer.PerformanceSwitchToDbrsw)
            {
                ApplyClearCellFix(current);
            }
            else if (current.Rule == BestPracticeAnalyzer.MultipleMasterLikeCells)
            {
                ApplyDbrToDbrwFix(current);
            }
        }

        /// <summary>
        /// Asks for confirmation, then clears the contents of the anomaly's first cell.
        /// </summary>
        private void ApplyClearCellFix(Anomaly current)
        {
            var address = current.Cells[0].Address;
            if (MessageBox.Show(this, $"Clear the contents of cell {address}?", "Best Practice Review", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                Helper.RunAsMacro<bool>(() =>
                {
                    _sheet.Range[address].ClearContents();
                    return true;
                }).Wait();
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, $"Failed to clear the contents of cell {address}.");
            }

            RefreshAfterFix();
        }

        private void ApplyDbrToDbrwFix(Anomaly current)
        {
            var address = current.Cells[0].Address;

            try
            {
                Helper.RunAsMacro<bool>(() =>
                {
                    var range = _sheet.Range[address];
                    var formula = range.Formula as string;
                    var fixedFormula = BestPracticeFix.SwitchDbrToDbrw(formula);

                    // The formula is written back only when the switch changed it, so a cell
                    // needing no change is left as it is.
                    if (fixedFormula != formula)
                    {
                        range.Formula = fixedFormula;
                    }

                    return true;
                }).Wait();
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, $"Failed to switch the formula anomaly in cell {address} from DBR to DBRW.");
            }

            RefreshAfterFix();
        }

        /// <summary>
        /// Lets the user pick the master cell, then rewrites the formula of every other cell
        /// in the anomaly based on the chosen master.
        /// </summary>
        private void ApplyClearMastersFix(Anomaly current)
        {
            var picker = new MasterCellPickerDialog(current.Cells, current.Cells[0].Address) { Owner = this };
            // A cancelled picker or one with no address selected leaves the sheet unchanged.
            if (picker.ShowDialog() != true || string.IsNullOrEmpty(picker.SelectedAddress))
            {
                return;
            }

            var master = picker.SelectedAddress;
            // Every cell except the chosen master is rewritten to refer to it; if the master
            // appears twice, both copies are kept.
            var mastersToClear = current.Cells
                .Select(c => c.Address)
                .Where(address => address != master)
                .ToList();

            try
            {
                Helper.RunAsMacro<bool>(() =>
                {
                    foreach (var address in mastersToClear)
                    {
                        _sheet.Range[address].Formula = BestPracticeAnalyzer.MasterKeyword + master;
                    }

                    return true;
                }).Wait();
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, $"Failed to point the other cells at master cell {master}.");
            }

            RefreshAfterFix();
        }

        /// <summary>
        /// Re-runs the analysis after a fix has modified the sheet and rebuilds the
        /// dialog state to match, staying at the same position in the refreshed list.
        /// </summary>
        private void RefreshAfterFix()
        {
            // An empty list is the fallback when reanalysis fails, so the dialog shows "no more
            // anomalies" instead of stale entries.
            var refreshedAnomalies = new List<Anomaly>();
            try
            {
                var reanalysis = Helper.RunAsMacro<List<Anomaly>>(ReanalyzeSheet);
                reanalysis.Wait();
                refreshedAnomalies = reanalysis.Result;
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, "Failed to re-run the best practice analysis after a fix.");
            }

            LoadAnomalies(refreshedAnomalies);
            PopulateTree();

            if (_flatAnomalies.Count == 0)
            {
                TextBlockCounter.Text = "0 of 0 anomalies";
                TextBlockRule.Text = "No more anomalies found.";
                ListBoxCells.ItemsSource = null;
                ButtonPrevious.IsEnabled = false;
                ButtonNext.IsEnabled = false;
                ButtonFix.Visibility = Visibility.Collapsed;
                _currentIndex = -1;
                return;
            }

            // Stays at the same position, which after a fix is usually the next anomaly, clamped
            // to the end of the shorter list.
            NavigateTo(Math.Min(_currentIndex < 0 ? 0 : _currentIndex, _flatAnomalies.Count - 1));
        }

        private bool HighlightAnomaly(Anomaly anomaly)
        {
            // Earlier highlights are handed over to the session so that they can be restored
            // later.
            _highlight.MoveTo(_sheet, anomaly.Cells.Select(c => c.Address));

            Microsoft.Office.Interop.Excel.Range unionRange = null;
            foreach (var cell in anomaly.Cells)
            {
                var range = _sheet.Range[cell.Address];
                // Union builds a single selection across the anomaly's cells, which need not be
                // next to each other.
                unionRange = unionRange == null
                    ? range
                    : _excel.Union(unionRange, range);
            }

            if (unionRange != null)
            {
                unionRange.Select();
                // Goto with scroll set to true brings the first cell into view.
                _excel.Goto(_sheet.Range[anomaly.Cells[0].Address], true);
            }

            return true;
        }

        /// <summary>
        /// Restores the highlighted cells and analyses the sheet again.
        /// </summary>
        private List<Anomaly> ReanalyzeSheet()
        {
            // Highlights are restored before the cells are read again, so the analysis sees the
            // sheet without review styling.
            _highlight.RestoreAll();
            return BestPracticeAnalyzer.AnalyzeAnomalies(ExtractFormulaCells(_sheet));
        }

        /// <summary>
        /// Restores every cell highlighted during the review.
        /// </summary>
        private bool RestoreStagedHighlights()
        {
            _highlight.RestoreAll();
            return true;
        }

        private void ButtonPrevious_Click(object sender, RoutedEventArgs e)
        {
            NavigateTo(_currentIndex - 1);
        }

        private void ButtonNext_Click(object sender, RoutedEventArgs e)
        {
            NavigateTo(_currentIndex + 1);
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handled in the preview phase so the arrow keys step through anomalies instead of
            // moving within the tree or list.
            if (e.Key == Key.Down)
            {
                NavigateTo(_currentIndex + 1);
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                NavigateTo(_currentIndex - 1);
                e.Handled = true;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            try
            {
                // Runs on close however the dialog was closed, including when Open replaces it, so
                // highlights are not left on the sheet.
                var cleanup = Helper.RunAsMacro<bool>(RestoreStagedHighlights);
                cleanup.Wait();
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, "Failed to restore highlight rows after closing the review dialog.");
            }

            base.OnClosed(e);
        }
    }
}
