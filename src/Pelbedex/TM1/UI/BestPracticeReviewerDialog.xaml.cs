/*
 * Reads every formula in a worksheet's used range, runs the analyzer over it, and shows the
 * grouped anomalies in a window on its own STA thread, while Open returns the count at once.
 * Anomalies are flattened in group order into _anomalies. Each tree leaf's Tag holds its position
 * in that list, and _itemNodes keeps the leaves in the same order, so one index drives the tree,
 * the detail pane, the highlighting and the Fix button. Every worksheet action goes through
 * Helper.RunAsMacro and is waited on. A fix writes to the sheet, then RecheckAfterFix rereads and
 * reanalyses the whole sheet and rebuilds the view.
 */
using Pelbedex.TM1.BestPractices;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Action = System.Action;
using Application = Microsoft.Office.Interop.Excel.Application;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using TreeView = System.Windows.Controls.TreeView;
using Window = System.Windows.Window;

namespace Pelbedex.TM1.UI
{
    public partial class BestPracticeReviewerDialog : Window
    {
        /// <summary>
        /// Most recently opened dialog. It is set from that dialog's thread and cleared by its
        /// Closed handler only while it still refers to that dialog, so an older window that closes
        /// late does not clear a newer one.
        /// </summary>
        private static BestPracticeReviewerDialog _current;

        /// <summary>
        /// Analyses the given worksheet against the full rule set (built-in + custom) and shows
        /// a non-modal dialog listing the anomalies for review. Calling it again before the
        /// dialog is closed closes the open dialog and shows the new results in a fresh one.
        /// Returns the number of anomalies found (0 = none, so no dialog was shown).
        /// </summary>
        public static int Open(Worksheet sheet, out CustomRuleSet customRules)
        {
            // Assigned before the null check so callers always get a rule set, Empty when there is
            // no sheet.
            customRules = CustomRuleSet.Empty;
            if (sheet == null) return 0;

            customRules = CustomRuleProvider.Load();
            // Copied to a local because a lambda cannot capture an out parameter, and the thread
            // below needs the rules.
            CustomRuleSet rules = customRules;

            List<FormulaCell> cells = BestPracticeReviewerDialog.ReadCells(sheet);
            List<Anomaly> anomalies = BestPracticeAnalyzer.AnalyzeAnomalies(cells, rules);

            if (anomalies.Count == 0)
                return 0;

            // Taken from the sheet before the thread starts and handed to the dialog, which uses
            // it for Union and Goto.
            Application app = sheet.Application;

            // Close the already open window; the new results are shown in a fresh dialog below.
            BestPracticeReviewerDialog existing = BestPracticeReviewerDialog._current;
            if (existing != null)
            {
                try
                {
                    // BeginInvoke queues Close on the old window's own dispatcher, because each
                    // window lives on its own thread. It does not wait, so the old window may
                    // still be visible briefly when the new one appears.
                    existing.Dispatcher.BeginInvoke(new Action(() => existing.Close()));
                }
                catch (Exception ex)
                {
                    AddIn.Error(ex, "Could not close the open reviewer window.");
                }
            }

            // Each dialog gets its own STA thread, which WPF windows need; as a background thread
            // it does not keep the process alive.
            Thread thread = new Thread(() =>
            {
                var dialog = new BestPracticeReviewerDialog(sheet, app, anomalies, rules);
                BestPracticeReviewerDialog._current = dialog;
                dialog.Closed += (s, e) =>
                {
                    if (BestPracticeReviewerDialog._current == dialog)
                        BestPracticeReviewerDialog._current = null;
                };
                dialog.Topmost = true;
                // ShowDialog blocks this thread and pumps its messages until the window is closed.
                dialog.ShowDialog();
                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvokeShutdown(
                    System.Windows.Threading.DispatcherPriority.Background);
                System.Windows.Threading.Dispatcher.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();

            // Returned without waiting for the dialog, which keeps running on its own thread.
            return anomalies.Count;
        }

        /// <summary>
        /// Collects every cell in the used range whose Formula text is a non-empty string. The code
        /// does not check for a leading '=', so any non-empty cell text is taken.
        /// </summary>
        private static List<FormulaCell> ReadCells(Worksheet sheet)
        {
            var cells = new List<FormulaCell>();
            Range used = sheet.UsedRange;
            int startRow = used.Row;
            int startCol = used.Column;

            object raw = used.Formula;

            // Single cell
            if (!(raw is object[,]) && raw is string one && !string.IsNullOrEmpty(one))
            {
                string addr = string.Format("{0}{1}", Helper.NumberToColumnLetter(startCol), startRow);
                cells.Add(new FormulaCell(sheet.Name, addr, one));
                return cells;
            }

            // Multiple cells
            object[,] grid = raw as object[,];
            if (grid != null)
            {
                for (int r = 1; r <= grid.GetLength(0); r++)
                {
                    for (int c = 1; c <= grid.GetLength(1); c++)
                    {
                        if (!(grid[r, c] is string formula) || string.IsNullOrEmpty(formula)) continue;
                        // The array is 1-based, so r=1, c=1 is the used range's top-left cell.
                        // Example: a used range starting at C5 maps grid[2,3] to row 6, column 5,
                        // giving "E6".
                        int row = startRow + r - 1;
                        int col = startCol + c - 1;
                        string addr = string.Format("{0}{1}", Helper.NumberToColumnLetter(col), row);
                        cells.Add(new FormulaCell(sheet.Name, addr, formula));
                    }
                }
            }

            return cells;
        }

        /// <summary>
        /// Leaves in flat order: _itemNodes[i] is the leaf whose Tag is i, which lets RenderAnomaly
        /// select the matching leaf.
        /// </summary>
        private readonly List<TreeViewItem> _itemNodes = new List<TreeViewItem>();
        /// <summary>
        /// Shared highlight state for the window's lifetime; restored before every recheck and when
        /// the window closes.
        /// </summary>
        private readonly HighlightSession _session = new HighlightSession();

        private List<AnomalyGroup> _groups;
        private List<Anomaly> _anomalies;
        private readonly Worksheet _sheet;
        private readonly Application _app;
        private readonly CustomRuleSet _customRules;

        /// <summary>
        /// -1 means no anomaly is shown, either before the first render or after a recheck finds
        /// nothing.
        /// </summary>
        private int _currentIndex = -1;

        public BestPracticeReviewerDialog(Worksheet sheet, Application app, List<Anomaly> anomalies,
            CustomRuleSet customRules)
        {
            this.InitializeComponent();
            this._sheet = sheet;
            this._app = app;
            // Defaulted so RenderSummary and GroupAnomalies never receive null.
            this._customRules = customRules ?? CustomRuleSet.Empty;
            this.LoadAnomalies(anomalies);
        }

        private void LoadAnomalies(List<Anomaly> anomalies)
        {
            this._groups = BestPracticeAnalyzer.GroupAnomalies(anomalies, this._customRules);
            // Flattening in group order makes _anomalies indexes match the order in which
            // RenderAnomalies creates and tags the leaves.
            this._anomalies = this._groups.SelectMany(g => g.Anomalies).ToList();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Helper.EnableSoftwareRendering(this);
            this.RenderSummary();
            this.RenderAnomalies();
            // Index 0 is shown first; Open creates the window only when at least one anomaly
            // exists.
            this.RenderAnomaly(0);
        }

        private void RenderSummary()
        {
            string text = this._customRules.Summary;
            // With no summary the line is hidden. Otherwise any loading details turn it orange and
            // show them as a tooltip; without details it is grey.
            if (string.IsNullOrEmpty(text))
            {
                this.summaryText.Visibility = Visibility.Collapsed;
                return;
            }

            List<string> problems = this._customRules.Details;
            bool hasProblems = problems.Count > 0;
            this.summaryText.Text = hasProblems ? text + "  (details ...)" : text;
            this.summaryText.ToolTip = hasProblems ? string.Join(Environment.NewLine, problems) : null;
            this.summaryText.Cursor = hasProblems ? Cursors.Help : null;
            this.summaryText.Foreground = hasProblems ? Brushes.DarkOrange : Brushes.Gray;
            this.summaryText.Visibility = Visibility.Visible;
        }

        private void RenderAnomalies()
        {
            anomalyTree.Items.Clear();
            _itemNodes.Clear();

            // Counts across all groups. Example: groups of 2 and 3 anomalies give leaves tagged 0,
            // 1 and 2, 3, 4.
            int flatIndex = 0;
            foreach (AnomalyGroup group in _groups)
            {
                var groupNode = new TreeViewItem
                {
                    Header = string.Format("{0} ({1})", group.Rule, group.Anomalies.Count),
                    IsExpanded = true,
                    FontWeight = FontWeights.Bold
                };

                foreach (Anomaly anomaly in group.Anomalies)
                {
                    var leaf = new TreeViewItem
                    {
                        Header = string.Join("   |   ", anomaly.Cells.Select(c => c.Address)),
                        Tag = flatIndex,
                        FontWeight = FontWeights.Normal
                    };
                    _itemNodes.Add(leaf);
                    groupNode.Items.Add(leaf);
                    flatIndex++;
                }

                anomalyTree.Items.Add(groupNode);
            }
        }

        private void ResultsTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Set while RenderAnomaly selects a leaf itself, so that selection does not call
            // RenderAnomaly a second time. Group headers carry no Tag, so selecting one changes
            // nothing.
            if (_suppressTreeSelection) return;
            if (e.NewValue is TreeViewItem item && item.Tag is int index)
                this.RenderAnomaly(index);
        }

        private bool _suppressTreeSelection;

        private void RenderAnomaly(int index)
        {
            if (_anomalies.Count == 0) return;

            // Clamping makes Previous, Next and the arrow keys harmless at the ends. Example: Next
            // on the last of 5 asks for index 5, which becomes 4 again.
            if (index < 0) index = 0;
            if (index > _anomalies.Count - 1) index = _anomalies.Count - 1;
            _currentIndex = index;

            Anomaly anomaly = _anomalies[_currentIndex];
            try
            {
                // Wait blocks the dialog thread until the highlight is done. A failure is
                // reported, but the text below still updates.
                Helper.RunAsMacro(() => this.HighlightAnomaly(anomaly)).Wait();
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, "Could not highlight the anomaly cells on the worksheet.");
            }

            positionText.Text = string.Format("Anomaly {0} of {1}", _currentIndex + 1, _anomalies.Count);
            ruleText.Text = anomaly.Rule;
            detailText.Text = DescribeAnomaly(anomaly);
            cellList.ItemsSource = anomaly.Cells.Select(c => c.Address + "  -  " + c.Formula).ToList();

            // At the first or last anomaly the matching button is disabled.
            previousButton.IsEnabled = _currentIndex > 0;
            nextButton.IsEnabled = _currentIndex < _anomalies.Count - 1;
            RefreshFixButton(anomaly.RuleId);

            // The guard avoids an index error if _itemNodes has not been rebuilt to match
            // _anomalies.
            if (_currentIndex >= 0 && _currentIndex < _itemNodes.Count)
            {
                _suppressTreeSelection = true;
                try
                {
                    TreeViewItem leaf = _itemNodes[_currentIndex];
                    leaf.IsSelected = true;
                    leaf.BringIntoView();
                }
                finally
                {
                    _suppressTreeSelection = false;
                }
            }
        }

        // Marks the anomaly's cells, selects them on the worksheet and scrolls to the first one.
        private bool HighlightAnomaly(Anomaly anomaly)
        {
            // Union builds one selection over all the anomaly's cells, even non-adjacent ones.
            // Goto with true scrolls so the first cell sits at the top left of the window.
            _session.MoveTo(_sheet, anomaly.Cells.Select(c => c.Address));

            Range selection = null;
            foreach (FormulaCell cell in anomaly.Cells)
            {
                Range range = _sheet.Range[cell.Address];
                selection = selection == null ? range : _app.Union(selection, range);
            }

            if (selection != null)
            {
                selection.Select();
                _app.Goto(_sheet.Range[anomaly.Cells[0].Address], true);
            }
            return true;
        }

        private static string DescribeAnomaly(Anomaly anomaly)
        {
            var lines = new List<string>();
            // The first line is the severity, with " (user rule)" appended for custom rules;
            // description and remedy follow only when present.
            string origin = anomaly.IsCustom ? " (user rule)" : "";
            lines.Add(anomaly.Severity + origin);

            if (!string.IsNullOrEmpty(anomaly.Description)) lines.Add(anomaly.Description);
            if (!string.IsNullOrEmpty(anomaly.Remedy))
                lines.Add("Remedy: " + anomaly.Remedy);
            return string.Join(Environment.NewLine, lines);
        }

        // Shows the "Fix" button only when the anomaly category can be remediated programmatically.
        private void RefreshFixButton(string ruleId)
        {
            // Must stay in step with the dispatch in FixButton_Click; a rule that shows the button
            // but has no branch there would do nothing.
            if (ruleId == BestPracticeAnalyzer.RuleBestPracticesOnlyId ||
                ruleId == BestPracticeAnalyzer.RuleBestCalculationOrderId)
            {
                fixButton.Content = "Optimise order";
                fixButton.Visibility = Visibility.Visible;
            }
            else if (ruleId == BestPracticeAnalyzer.RuleCreateNewVariableId)
            {
                fixButton.Content = "Fix";
                fixButton.Visibility = Visibility.Visible;
            }
            else if (ruleId == BestPracticeAnalyzer.RuleBestApiCallsId)
            {
                fixButton.Content = "Fix";
                fixButton.Visibility = Visibility.Visible;
            }
            else
            {
                fixButton.Visibility = Visibility.Collapsed;
            }
        }

        private void FixButton_Click(object sender, RoutedEventArgs e)
        {
            // Guards the state after a recheck finds nothing and sets _currentIndex to -1.
            if (_currentIndex < 0 || _currentIndex >= _anomalies.Count) return;
            Anomaly anomaly = _anomalies[_currentIndex];

            if (anomaly.RuleId == BestPracticeAnalyzer.RuleBestPracticesOnlyId ||
                anomaly.RuleId == BestPracticeAnalyzer.RuleBestCalculationOrderId)
                RunSetMasterCell(anomaly);
            else if (anomaly.RuleId == BestPracticeAnalyzer.RuleCreateNewVariableId)
                RunClearCell(anomaly);
            else if (anomaly.RuleId == BestPracticeAnalyzer.RuleBestApiCallsId)
                RunConvertDbrToDbrw(anomaly);
        }

        // Clears the contents of the anomaly's first cell after confirmation, then re-analyses.
        private void RunClearCell(Anomaly anomaly)
        {
            // Only the first cell is cleared, even when the anomaly lists several.
            string addr = anomaly.Cells[0].Address;
            if (MessageBox.Show(this,
                    "Clear the contents of '" + addr + "'?",
                    "Clear Cell", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
                return;

            Worksheet sheet = _sheet;
            try
            {
                Helper.RunAsMacro(() =>
                {
                    sheet.Range[addr].ClearContents();
                    return true;
                }).Wait();
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, "Could not clear the contents of '{0}'.", addr);
            }

            // Runs even if clearing failed, so the view reflects whatever the sheet now contains.
            this.RecheckAfterFix();
        }

        private void RunConvertDbrToDbrw(Anomaly anomaly)
        {
            string addr = anomaly.Cells[0].Address;

            Worksheet sheet = _sheet;
            try
            {
                Helper.RunAsMacro(() =>
                {
                    Range range = sheet.Range[addr];
                    // The "as string" cast yields null when the cell's Formula is not a string.
                    // The formula is written back only when the converted text differs.
                    string formula = range.Formula as string;
                    string fixedFormula = BestPracticeFix.SwitchDbrToDbrw(formula);
                    if (fixedFormula != formula) range.Formula = fixedFormula;
                    return true;
                }).Wait();
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, "Could not convert the formula in '{0}' to DBRW.", addr);
            }

            this.RecheckAfterFix();
        }

        // Asks for the master cell and points every other cell in the set at it, leaving the
        // master cell's own formula unchanged.
        private void RunSetMasterCell(Anomaly anomaly)
        {
            // The first cell is offered as the default master.
            var dialog = new MasterCellPickerDialog(anomaly.Cells, anomaly.Cells[0].Address)
            {
                Owner = this
            };

            if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.SelectedAddress)) return;

            string master = dialog.SelectedAddress;
            // The master is excluded so it never points at itself. Example: cells A1, B1, C1 with
            // master B1 set A1 and C1 to "=B1". The address has no sheet prefix, so it refers to
            // the same sheet.
            List<string> addresses = anomaly.Cells
                .Select(c => c.Address)
                .Where(a => a != master)
                .ToList();

            try
            {
                Helper.RunAsMacro(() =>
                {
                    foreach (string addr in addresses)
                        _sheet.Range[addr].Formula = "=" + master;
                    return true;
                }).Wait();
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, "Could not set the formula in: {0}", master);
            }

            this.RecheckAfterFix();
        }

        private List<Anomaly> RecheckAnomalies(Worksheet sheet, CustomRuleSet customRules)
        {
            // Highlights are restored before the sheet is reread; RecheckAfterFix runs both inside
            // a single RunAsMacro call.
            _session.RestoreAll();
            return BestPracticeAnalyzer.AnalyzeAnomalies(BestPracticeReviewerDialog.ReadCells(sheet), customRules);
        }

        private void RecheckAfterFix()
        {
            // Starts empty, so if the recheck throws, the dialog shows "No anomalies found".
            List<Anomaly> refreshed = new List<Anomaly>();
            try
            {
                var task = Helper.RunAsMacro(() => RecheckAnomalies(_sheet, _customRules));
                task.Wait();
                refreshed = task.Result;
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, "Could not re-check the worksheet after the fix.");
            }

            this.LoadAnomalies(refreshed);
            this.RenderAnomalies();

            if (_anomalies.Count == 0)
            {
                positionText.Text = "No anomalies found";
                ruleText.Text = "";
                detailText.Text = "";
                cellList.ItemsSource = null;
                previousButton.IsEnabled = false;
                nextButton.IsEnabled = false;
                fixButton.Visibility = Visibility.Collapsed;
                _currentIndex = -1;
            }
            else
            {
                // Keeps the same position where it still exists. Example: at index 3, a recheck
                // leaving 2 anomalies gives Math.Min(3, 1) = 1.
                int keep = Math.Min(_currentIndex < 0 ? 0 : _currentIndex, _anomalies.Count - 1);
                this.RenderAnomaly(keep);
            }
        }

        private void Prev_Click(object sender, RoutedEventArgs e)
        {
            this.RenderAnomaly(_currentIndex - 1);
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            this.RenderAnomaly(_currentIndex + 1);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// PreviewKeyDown catches Up and Down anywhere in the window. Marking them handled stops
        /// the TreeView from also moving its own selection.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                this.RenderAnomaly(_currentIndex + 1);
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                this.RenderAnomaly(_currentIndex - 1);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Returns bool only so it fits the function form that Helper.RunAsMacro takes.
        /// </summary>
        private bool RestoreAll()
        {
            _session.RestoreAll();
            return true;
        }

        protected override void OnClosed(EventArgs e)
        {
            try
            {
                // Puts the highlighted cells back however the window is closed, including when
                // Open closes it for a newer dialog.
                Helper.RunAsMacro(RestoreAll).Wait();
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, "Could not restore the highlighted cells.");
            }

            base.OnClosed(e);
        }
    }
}
