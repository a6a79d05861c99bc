/*
 * Lets the user pick one spreading option for a single cube cell and turns the choices into a
 * command string, left in SpreadingCommand when the dialog closes with true. The constructor finds
 * the cell's server instance, loads its cube names and the option list, and every change of
 * SelectedOption reshapes the controls through fillDataSpreadingOption. For options with a
 * reference, the cube combo and the cellList rows hold one member per dimension, and each row's
 * ComboBoxes fill lazily from two per-dialog caches of hierarchies and elements. OK copies the
 * control states back into the option, checks the reference members and joins Constants tokens
 * into the command, while Preview runs an MDX query to show the reference cell's current value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.CompilerServices;
using Pelbedex.TM1.API;
using Pelbedex.TM1.DataSpreading;
using Pelbedex.TM1.MDX;
using Pelbedex.TM1.DB;

namespace Pelbedex.TM1.UI
{
    /// <summary>
    /// Interaction logic for DataSpreading.xaml
    /// </summary>
    public partial class DataSpreading : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Result of a successful OK; it is only assigned in btOK_Click, so a caller should read it
        /// only after ShowDialog returned true.
        /// </summary>
        private string spreadingCommand = null;

        public string SpreadingCommand
        {
            get { return spreadingCommand; }
            set { spreadingCommand = value; }
        }

        /// <summary>
        /// Sorted cube names of the instance, bound to cubeCombo through the window's DataContext.
        /// </summary>
        private List<string> cubesList = null;

        public List<string> CubesList
        {
            get { return cubesList; }
            set
            {
                // The change event is raised only when a different list object is assigned, which
                // is enough here because a fresh list is built on every fill.
                if (cubesList != value)
                {
                    cubesList = value;
                    OnPropertyChanged("CubesList");
                }
            }
        }

        /// <summary>
        /// Server instance of the spreading cell, looked up by the formula's instance name; cube,
        /// dimension and element lookups and MDX execution all go through it.
        /// </summary>
        private Instance instance = null;

        /// <summary>
        /// Options whose Code is in this list get the caller's cell value preloaded into Value by
        /// the constructor.
        /// </summary>
        private static readonly string[] SUB = new string[] { "}DateDrill", "}BatchUpdateWithLockHandling", "}BatchUpdate", "}TM1.PreDrill", "}LocalesContainer" };

        /// <summary>
        /// Cache keyed by dimension name only, holding the hierarchy names offered in column 1 of
        /// each reference row; the first fill for a name wins for the whole dialog, even if the
        /// reference cube changes later.
        /// </summary>
        private Dictionary<string, List<string>> dcDimensionHierarchies = new Dictionary<string, List<string>>();

        /// <summary>
        /// Cache keyed by dimension + Constants.COLON + hierarchy, holding the element names
        /// offered in column 2 of each reference row.
        /// </summary>
        private Dictionary<string, List<string>> dcHierarchyElements = new Dictionary<string, List<string>>();

        /// <summary>
        /// The formula the dialog spreads into; its Cube and Tuple seed the reference cell whenever
        /// the reference cube matches the spreading cube.
        /// </summary>
        DBFormula cell;

        private DataSpreadOption selectedOption = null;

        /// <summary>
        /// Bound by the referenceGrid trigger and the cellList items, so the change event lets
        /// those bindings follow the new option before the controls are reshaped.
        /// </summary>
        public DataSpreadOption SelectedOption
        {
            get { return this.selectedOption; }
            set
            {
                if (this.selectedOption != value)
                {
                    this.selectedOption = value;
                    OnPropertyChanged("SelectedOption");
                    fillDataSpreadingOption();
                }
            }
        }

        /// <summary>
        /// cellValue, when given, is written into the Value of the options listed in SUB, so their
        /// value box opens with the cell's current number.
        /// </summary>
        public DataSpreading(DBFormula db, double? cellValue = null)
        {
            InitializeComponent();
            // Set before any option is selected so the XAML bindings to CubesList and
            // SelectedOption.Reference resolve against this window.
            DataContext = this;
            this.instance = Instances.Current[db.Instance];
            this.cell = db;
            FillReferenceCubeList();
            var options = DataSpreadOptions.GetOptions();
            if (cellValue != null)
            {
                foreach (var option in options.Where(option => SUB.Contains(option.Code)))
                {
                    option.Value = cellValue;
                }
            }
            optionCombo.ItemsSource = options;
            optionCombo.DisplayMemberPath = "Name";
            this.referenceText.Text = db.Cube + ": " + db.ToString();
            this.optionCombo.SelectedIndex = 0;
            // The first option is applied here directly, while the two SelectionChanged handlers
            // are attached only afterwards, so this initial selection and the cube picked inside
            // fillDataSpreadingOption do not run the change handlers.
            this.SelectedOption = this.optionCombo.SelectedItem as DataSpreadOption;
            this.optionCombo.SelectionChanged += new SelectionChangedEventHandler(cbOptions_SelectionChanged);
            this.cubeCombo.SelectionChanged += new SelectionChangedEventHandler(cbReferenceCube_SelectionChanged);
        }

        /// <summary>
        /// Rebuilds the reference cell when the user picks another reference cube: it caches the
        /// cube's dimension hierarchies, stores the cube's exact key casing in Reference.Cube, and
        /// refills Reference.Cell with one member per dimension.
        /// </summary>
        void cbReferenceCube_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.SelectedOption != null && this.SelectedOption.Reference != null && this.cubeCombo.SelectedValue != null)
            {
                var cubeName = this.cubeCombo.SelectedValue.ToString();

                if (!string.IsNullOrEmpty(cubeName))
                {
                    if (this.instance != null && this.instance.Cubes != null)
                    {
                        foreach (var dimension in instance.Cubes[cubeName].Dimensions)
                        {
                            FillDimensionHierarchies(dimension.Name);
                        }

                        // Finds the key that matches the chosen name regardless of case, e.g. a
                        // chosen "sales" matching the key "Sales" stores "Sales" in the reference.
                        var realName = this.instance.Cubes.Keys.FirstOrDefault(c => string.Equals(c, cubeName, StringComparison.OrdinalIgnoreCase));
                        if (!string.IsNullOrEmpty(realName))
                        {
                            this.SelectedOption.Reference.Cube = realName;
                            cubeName = realName;
                        }
                        else
                        {
                            this.SelectedOption.Reference.Cube = cubeName;
                        }
                    }
                    else
                    {
                        this.SelectedOption.Reference.Cube = cubeName;
                    }

                    // Picking the spreading cell's own cube copies the cell's tuple, so the
                    // reference starts at the very cell being spread.
                    if (string.Equals(cubeName, this.cell.Cube, StringComparison.OrdinalIgnoreCase))
                    {
                        this.SelectedOption.Reference.Cell.Clear();
                        foreach (IMember member in this.cell.Tuple)
                        {
                            var newMember = new Member(member.Dimension, member.Hierarchy, member.Element);
                            this.SelectedOption.Reference.Cell.Add(newMember);
                        }
                    }
                    else // Default members to the default hierarchy when the user switches cubes
                    {
                        // For any other cube every dimension gets a member whose hierarchy has the
                        // dimension's name and whose element is NameConstants.Z.
                        this.SelectedOption.Reference.Cell.Clear();
                        foreach (var dimension in this.instance.Cubes[cubeName].Dimensions)
                        {
                            var newMember = new Member(dimension.Name, dimension.Name, NameConstants.Z);
                            this.SelectedOption.Reference.Cell.Add(newMember);
                        }
                    }
                }
            }

            // Regenerates the rows so they show the rebuilt Cell contents; the new row ComboBoxes
            // load again and refetch their lists.
            this.cellList.Items.Refresh();
        }

        /// <summary>
        /// Falls back to an empty list when the instance or its cubes are missing, so the cube
        /// combo binding always has a list.
        /// </summary>
        private void FillReferenceCubeList()
        {
            if (this.instance != null && this.instance.Cubes != null && this.instance.Cubes.Count > 0)
            {
                this.CubesList = this.instance.Cubes.Keys.OrderBy(s => s).ToList();
            }
            else
            {
                this.CubesList = new List<string>();
            }
        }

        /// <summary>
        /// Applies the new option through the SelectedOption setter, then points its reference back
        /// at the spreading cube and copies the spreading cell's tuple into it.
        /// </summary>
        void cbOptions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.SelectedOption = this.optionCombo.SelectedItem as DataSpreadOption;
            if (this.SelectedOption.Reference != null)
            {
                this.SelectedOption.Reference.Cube = this.cell.Cube;

                if (this.CubesList != null)
                {
                    var item = this.CubesList.FirstOrDefault(s => string.Equals(s, this.cell.Cube, StringComparison.OrdinalIgnoreCase));
                    if (item != null)
                    {
                        // Setting the combo can raise cbReferenceCube_SelectionChanged, which
                        // rebuilds Cell as well; the copy below then sets the same tuple again.
                        this.cubeCombo.SelectedValue = item;

                        this.SelectedOption.Reference.Cell.Clear();
                        foreach (IMember member in this.cell.Tuple)
                        {
                            var newMember = new Member(member.Dimension, member.Hierarchy, member.Element);
                            this.SelectedOption.Reference.Cell.Add(newMember);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies the control states into the selected option, checks the reference members, builds
        /// the command string and closes with true; a failed check leaves the dialog open.
        /// </summary>
        private void btOK_Click(object sender, RoutedEventArgs e)
        {
            if (this.SelectedOption != null)
            {
                var temp = "";
                // Text is parsed only for options that carry a Value; text that does not parse
                // with the current culture leaves the previous Value in place without a message.
                if (this.SelectedOption.Value != null && !string.IsNullOrEmpty(valueBox.Text))
                {
                    double value;
                    if (double.TryParse(valueBox.Text, out value))
                    {
                        this.SelectedOption.Value = value;
                    }
                }

                if (this.SelectedOption.Value2 != null && !string.IsNullOrEmpty(valueBox2.Text))
                {
                    double value;
                    if (double.TryParse(valueBox2.Text, out value))
                    {
                        this.SelectedOption.Value2 = value;
                    }
                }

                // Options with an AllLeaf flag use the single checkbox; the others take the four
                // arrow checkboxes.
                if (this.SelectedOption.Direction != null && this.directionGrid.Visibility == System.Windows.Visibility.Visible)
                {
                    if (this.SelectedOption.Direction.AllLeaf != null)
                    {
                        this.SelectedOption.Direction.AllLeaf = this.allLeafCheck.IsChecked ?? false;
                    }
                    else
                    {
                        this.SelectedOption.Direction.Left = this.leftCheck.IsChecked ?? false;
                        this.SelectedOption.Direction.Right = this.rightCheck.IsChecked ?? false;
                        this.SelectedOption.Direction.Up = this.upCheck.IsChecked ?? false;
                        this.SelectedOption.Direction.Down = this.downCheck.IsChecked ?? false;
                        // With no arrow checked the option is marked NoDirection, so no direction
                        // token is added below, and fillDataSpreadingOption hides the direction
                        // grid if this option object is shown again.
                        if (this.SelectedOption.Direction.Left == false
                            && this.SelectedOption.Direction.Right == false
                            && this.SelectedOption.Direction.Up == false
                            && this.SelectedOption.Direction.Down == false) 
                        {
                            this.SelectedOption.Direction.NoDirection = true;
                        }
                        else
                        {
                            this.SelectedOption.Direction.NoDirection = false;
                        }
                    }
                }

                // The radios map to 0, 1 and 2 in the order Replace, Add, Multiply.
                if (this.SelectedOption.UpdateAction != null)
                {
                    if (this.firstActionRadio.IsChecked == true)
                    {
                        this.SelectedOption.UpdateAction = 0;
                    }
                    else if (this.secondActionRadio.IsChecked == true)
                    {
                        this.SelectedOption.UpdateAction = 1;
                    }
                    else if (this.thirdActionRadio.IsChecked == true)
                    {
                        this.SelectedOption.UpdateAction = 2;
                    }
                }

                if (this.SelectedOption.Reference != null)
                {
                    if (this.cubeCombo.SelectedValue != null)
                    {
                        this.SelectedOption.Reference.Cube = this.cubeCombo.SelectedValue.ToString();
                    }
                    // Reads the row ComboBoxes back into Reference.Cell before the members are
                    // checked.
                    UpdateReferenceCell();

                    var allMemberValidated = true;
                    List<string> problemDimensionNames = new List<string>();

                    foreach(Member member in this.SelectedOption.Reference.Cell)
                    {
                        // A member without hierarchy falls back to the hierarchy that has the
                        // dimension's name, so after this only an empty dimension name can still
                        // leave Hierarchy empty.
                        if (String.IsNullOrEmpty(member.Hierarchy)) // "Monkey patch" to ignore blank hierarchies and stop app from blowing up
                        {
                            member.Hierarchy = member.Dimension;
                        }

                        // Any member with an empty Element blocks OK; the warning lists every such
                        // dimension, e.g. "Region; Period".
                        if (String.IsNullOrEmpty(member.Hierarchy) || String.IsNullOrEmpty(member.Element))
                        {
                            allMemberValidated = false;
                            problemDimensionNames.Add(member.Dimension);
                        }
                    }

                    if (!allMemberValidated)
                    {
                        System.Windows.MessageBox.Show("Please validate all combo box choices for the following dimensions before choosing OK: " + string.Join("; ", problemDimensionNames), "Spread data", MessageBoxButton.OK, MessageBoxImage.Warning);

                        return;
                    }
                }

                // The command is built as Constants.VIEW_ZERO, then the option Code, the action
                // token, direction tokens, Value and finally TABLE plus Value2. For example Code
                // C, Replace, Left and Down checked, Value 5 and Value2 10 give VIEW_ZERO + C +
                // REPLACE + LEFT + DOWN + "5" + TABLE + "10".
                temp = Constants.VIEW_ZERO;

                if (!string.IsNullOrEmpty(this.SelectedOption.Code))
                {
                    temp += this.SelectedOption.Code;
                }

                // Each action adds its token; Multiply is "*", as the spreading operator reads it.
                if (this.SelectedOption.UpdateAction != null)
                {
                    if (this.SelectedOption.UpdateAction == 0)
                    {
                        temp += Constants.REPLACE;
                    }
                    else if (this.SelectedOption.UpdateAction == 1)
                    {
                        temp += Constants.PLUS;
                    }
                    else if (this.SelectedOption.UpdateAction == 2)
                    {
                        temp += @"*";
                    }
                }

                if (this.SelectedOption.Direction != null && !this.SelectedOption.Direction.NoDirection)
                {
                    if (this.SelectedOption.Direction.AllLeaf != null)
                    {
                        // An AllLeaf option always contributes a token: ALL_LEAF when checked,
                        // VIEW_ZERO when not.
                        temp += this.SelectedOption.Direction.AllLeaf == true ? Constants.ALL_LEAF : Constants.VIEW_ZERO;
                    }
                    else
                    {
                        // Arrow tokens are always appended in the order left, right, up, down,
                        // whatever order the boxes were checked in.
                        if (this.SelectedOption.Direction.Left == true)
                        {
                            temp += Constants.LEFT;
                        }
                        if (this.SelectedOption.Direction.Right == true)
                        {
                            temp += Constants.RIGHT;
                        }
                        if (this.SelectedOption.Direction.Up == true)
                        {
                            temp += Constants.UP;
                        }
                        if (this.SelectedOption.Direction.Down == true)
                        {
                            temp += Constants.DOWN;
                        }
                    }
                }

                if (this.SelectedOption.Value != null)
                {
                    // double.ToString uses the current culture, so the number's decimal separator
                    // follows the user's settings.
                    temp += this.SelectedOption.Value.ToString();
                }

                if (this.SelectedOption.Value2 != null)
                {
                    temp += Constants.TABLE + this.SelectedOption.Value2.ToString();
                }

                if (!string.IsNullOrEmpty(temp))
                {
                    SpreadingCommand = temp;
                }
                else
                {
                    System.Windows.MessageBox.Show("Please select action to spread data", "Spread data", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
            }
            

            // Also reached when no option is selected, in which case the dialog returns true and
            // SpreadingCommand keeps its earlier value.
            this.DialogResult = true;
            this.Close();
        }

        private void btCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Shows only the controls the selected option uses and loads them from its current values;
        /// Hidden keeps a control's space in the layout, Collapsed removes it.
        /// </summary>
        private void fillDataSpreadingOption()
        {
            if (SelectedOption == null)
            {
                return;
            }

            if (SelectedOption.Direction == null || SelectedOption.Direction.NoDirection)
            {
                directionGrid.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                // A non-null AllLeaf picks the single "All leaves" box; otherwise the four arrow
                // boxes are shown.
                if (this.SelectedOption.Direction.AllLeaf != null)
                {
                    directionGrid.Visibility = System.Windows.Visibility.Visible;
                    allLeafCheck.Visibility = System.Windows.Visibility.Visible;
                    leftCheck.Visibility = System.Windows.Visibility.Collapsed;
                    rightCheck.Visibility = System.Windows.Visibility.Collapsed;
                    upCheck.Visibility = System.Windows.Visibility.Collapsed;
                    downCheck.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    directionGrid.Visibility = System.Windows.Visibility.Visible;
                    allLeafCheck.Visibility = System.Windows.Visibility.Collapsed;
                    leftCheck.Visibility = System.Windows.Visibility.Visible;
                    rightCheck.Visibility = System.Windows.Visibility.Visible;
                    upCheck.Visibility = System.Windows.Visibility.Visible;
                    downCheck.Visibility = System.Windows.Visibility.Visible;
                }
            }


            if (this.SelectedOption.UpdateAction == null)
            {
                updateActionPanel.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                updateActionPanel.Visibility = System.Windows.Visibility.Visible;
            }

            // Both rows of the value grid are decided separately, so an option with only Value2
            // shows the second row with an empty first row above it.
            if (this.SelectedOption.Value == null && this.SelectedOption.Value2 == null)
            {
                valueGrid.Visibility = System.Windows.Visibility.Hidden;
            }
            if (this.SelectedOption.Value != null)
            {
                valueGrid.Visibility = System.Windows.Visibility.Visible;
                valueLabel.Visibility = System.Windows.Visibility.Visible;
                valueBox.Visibility = System.Windows.Visibility.Visible;
                valueLabel.Text = this.SelectedOption.ValueLabel;
                // Writes the option's stored number back into the box, so reopening an option
                // shows what OK last parsed or the preloaded cell value.
                valueBox.Text = this.SelectedOption.Value.ToString();
            }
            else
            {
                valueLabel.Visibility = System.Windows.Visibility.Hidden;
                valueBox.Visibility = System.Windows.Visibility.Hidden;
            }
            if (this.SelectedOption.Value2 != null)
            {
                valueGrid.Visibility = System.Windows.Visibility.Visible;
                valueLabel2.Visibility = System.Windows.Visibility.Visible;
                valueBox2.Visibility = System.Windows.Visibility.Visible;
                valueLabel2.Text = this.SelectedOption.ValueLabel2;
                valueBox2.Text = this.SelectedOption.Value2.ToString();
            }
            else
            {
                valueLabel2.Visibility = System.Windows.Visibility.Hidden;
                valueBox2.Visibility = System.Windows.Visibility.Hidden;
            }

            // The cube list is reloaded only when it is missing or empty.
            if (this.SelectedOption.Reference != null)
            {
                if (this.CubesList == null || this.CubesList.Count == 0)
                {
                    this.FillReferenceCubeList();
                }
            }

            if (this.SelectedOption.Reference != null)
            {
                // An option with no reference cube yet defaults to the spreading cell's cube, then
                // the combo selects the matching name regardless of case.
                if (string.IsNullOrEmpty(this.SelectedOption.Reference.Cube))
                {
                    this.SelectedOption.Reference.Cube = this.cell.Cube;
                }

                if (this.CubesList != null)
                {
                    var item = this.CubesList.FirstOrDefault(s => string.Equals(s, this.SelectedOption.Reference.Cube, StringComparison.OrdinalIgnoreCase));
                    if (item != null)
                    {
                        this.cubeCombo.SelectedValue = item;
                    }
                }
            }

            // Preview is offered only for the EXPLODE option, the one whose value box
            // Btn_Preview_Click fills.
            if (SelectedOption.Code == Constants.EXPLODE)
            {
                previewButton.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                previewButton.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Caches the hierarchy names of one dimension, dimension name first, then each hierarchy
        /// not already listed. For "Region" with hierarchies "Region" and "ByCountry" the list is
        /// ["Region", "ByCountry"]. The dimension is looked up in the cube currently selected in
        /// cubeCombo, and any failure is logged rather than shown.
        /// </summary>
        private void FillDimensionHierarchies(string dimensionName)
        {
            try
            {
                if (this.instance != null && !string.IsNullOrEmpty(dimensionName) && !this.dcDimensionHierarchies.ContainsKey(dimensionName))
                {
                    // The entry is stored before the lookup, so a dimension that fails to load
                    // keeps the one-item list and is not retried.
                    this.dcDimensionHierarchies[dimensionName] = new List<string>() { dimensionName };

                    var currentDimension = this.instance.Cubes[this.cubeCombo.SelectedValue.ToString()].Dimensions.FirstOrDefault(d => string.Equals(d.Name, dimensionName, StringComparison.OrdinalIgnoreCase));
                    foreach (var dimensionHierarchy in currentDimension.Hierarchies)
                    {
                        if (!this.dcDimensionHierarchies[dimensionName].Contains(dimensionHierarchy.Name))
                        {
                            this.dcDimensionHierarchies[dimensionName].Add(dimensionHierarchy.Name);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Pelbedex.TM1.AddIn.Error(ex, "Unable to retrieve instance hierarchies for instance {0}", new object[] { dimensionName });
            }
        }

        /// <summary>
        /// Fetches the element names of one dimension hierarchy from the server into
        /// dcHierarchyElements; the row ComboBox handlers await it and then read the cache.
        /// </summary>
        private async Task FillElementsForHierarchy(string dimensionName, string hierarchyName)
        {
            try
            {
                if (this.instance != null && !string.IsNullOrEmpty(dimensionName) && !string.IsNullOrEmpty(hierarchyName))
                {
                    var newKey = dimensionName + Constants.COLON + hierarchyName;

                    if (this.dcHierarchyElements.ContainsKey(newKey))
                    { // No need to retrieve again elements for this hierarchy
                        return;
                    }

                    // The list is stored only after the server read has finished, so a request
                    // made while a read is awaiting reads the server as well, and a failed read is
                    // tried again by a later request.
                    var elementNames = new List<string>();

                    var cubeName = this.cubeCombo.SelectedValue?.ToString();
                    if (string.IsNullOrEmpty(cubeName) || !this.instance.Cubes.ContainsKey(cubeName))
                    {
                        return;
                    }

                    var dimension = this.instance.Cubes[cubeName].Dimensions.FirstOrDefault(d => string.Equals(d.Name, dimensionName, StringComparison.OrdinalIgnoreCase));
                    if (dimension == null)
                    {
                        return;
                    }

                    var hierarchy = dimension.Hierarchies.FirstOrDefault(h => string.Equals(h.Name, hierarchyName, StringComparison.OrdinalIgnoreCase));
                    if (hierarchy == null)
                    {
                        return;
                    }

                    try
                    {
                        // Awaiting resumes on the UI thread, so the list can be filled while
                        // ComboBoxes already use it as ItemsSource.
                        foreach (var hierarchyElement in await this.instance.GetHierarchyElements(dimension.Name, hierarchy.Name))
                        {
                            elementNames.Add(hierarchyElement.Name);
                        }
                        this.dcHierarchyElements[newKey] = elementNames;
                    }
                    catch (Exception e)
                    {
                        Pelbedex.TM1.AddIn.Error(e, "Unable to retrieve hierarchy elements combobox for dimension {0} and hierarchy {1}", new object[] { dimension.Name, hierarchy.Name });
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to retrieve hierarchy elements. " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Fills a row's element ComboBox in column 2 when it loads: the parent Grid's DataContext
        /// is the row's Member, whose dimension and hierarchy choose the cached element list, and
        /// the member's current element is preselected when it is in that list.
        /// </summary>
        private async void LvDataSpreadingMemberAttributeCbx_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var selectedElementCombobox = sender as ComboBox;
                if (selectedElementCombobox == null) { return; }

                var webElementComboBoxContext = VisualTreeHelper.GetParent(selectedElementCombobox) as FrameworkElement;
                if (webElementComboBoxContext == null) { return; }

                var webElement = webElementComboBoxContext.DataContext as Member;
                // Returns when the hierarchy is still empty, so this depends on the column 1
                // handler having defaulted it first; both run from Loaded events of the same row.
                if (webElement == null || string.IsNullOrEmpty(webElement.Dimension) || string.IsNullOrEmpty(webElement.Hierarchy)) {
                    return;
                }

                await FillElementsForHierarchy(webElement.Dimension, webElement.Hierarchy); // Populates this.dcHierarchyElements so it can be set below

                var hierarchyElementKey = webElement.Dimension + Constants.COLON + webElement.Hierarchy;
                if (this.dcHierarchyElements.ContainsKey(hierarchyElementKey))
                {
                    selectedElementCombobox.ItemsSource = this.dcHierarchyElements[hierarchyElementKey];
                    if (!string.IsNullOrEmpty(webElement.Element) && this.dcHierarchyElements[hierarchyElementKey].Contains(webElement.Element))
                    {
                        selectedElementCombobox.SelectedItem = webElement.Element;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to retrieve hierarchy attribute elements. " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Fills a row's hierarchy ComboBox in column 1 when it loads and shows the member's
        /// hierarchy, defaulting both the box and the member to the hierarchy named after the
        /// dimension.
        /// </summary>
        private void LvDataSpreadingMemberDimensionCbx_Loaded(object sender, RoutedEventArgs e)
        {
            var element = sender as ComboBox;
            if (element != null)
            {
                var context = VisualTreeHelper.GetParent(element) as FrameworkElement;
                if (context != null)
                {
                    var webElement = context.DataContext as Member;
                    if (webElement != null)
                    {
                        // Grab hierarchies for this dimension
                        FillDimensionHierarchies(webElement.Dimension);

                        // Check if this dimension is in our cube, and use that to pull a default hierarchy
                        if (this.dcDimensionHierarchies.ContainsKey(webElement.Dimension))
                        {
                            element.ItemsSource = this.dcDimensionHierarchies[webElement.Dimension];

                            // Set dimension's selected item to default hierarchy if one has already been set
                            if (!string.IsNullOrEmpty(webElement.Hierarchy))
                            {
                                element.Text = webElement.Hierarchy;
                            }
                            else
                            {
                                element.Text = webElement.Dimension;
                                webElement.Hierarchy = webElement.Dimension; // So element lookup can default to dimension startup hierarchy
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When the user picks another hierarchy in column 1, stores it on the row's Member and
        /// swaps the ItemsSource of the column 2 ComboBox in the same Grid to that hierarchy's
        /// elements; the member's Element is not changed here.
        /// </summary>
        private async void LvDataSpreadingMemberHierarchyCbx_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var selecteddHierarchyCombobox = sender as ComboBox;
                if (selecteddHierarchyCombobox == null || selecteddHierarchyCombobox.SelectedItem == null) { return; }

                var context = VisualTreeHelper.GetParent(selecteddHierarchyCombobox) as FrameworkElement;
                if (context == null) { return; }
                var webElement = context.DataContext as Member;
                if (webElement == null) { return; }

                webElement.Hierarchy = selecteddHierarchyCombobox.SelectedItem.ToString(); // update backend hierarchy

                ComboBox selectedElementCombobox = null;
                var webElementGrid = context as Grid;
                if (webElementGrid != null)
                {
                    foreach (var element in webElementGrid.Children)
                    {
                        // The element box is found by its grid column, since both row ComboBoxes
                        // share one parent Grid.
                        if (element is ComboBox && Grid.GetColumn(element as ComboBox) == 2)
                        {
                            selectedElementCombobox = element as ComboBox;
                            break;
                        }
                    }
                }
                if (selectedElementCombobox == null) { return; }

                await FillElementsForHierarchy(webElement.Dimension, webElement.Hierarchy); // Populates this.dcHierarchyElements so it can be set below

                // Load the element choices for the selected hierarchy
                var hierarchyElementKey = webElement.Dimension + Constants.COLON + webElement.Hierarchy;
                if (this.dcHierarchyElements.ContainsKey(hierarchyElementKey))
                {
                    selectedElementCombobox.ItemsSource = this.dcHierarchyElements[hierarchyElementKey];
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to retrieve attribute for hierarchy. " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Copies each visible row's choices into the Member at the same position in
        /// Reference.Cell, passing the Text of the row's first and second ComboBox, i.e. the
        /// hierarchy and the element choice. Rows with no generated container are skipped but
        /// still advance the index.
        /// </summary>
        private void UpdateReferenceCell()
        {
            var index = 0;

            foreach (var item in this.cellList.Items)
            {
                var row = this.cellList.ItemContainerGenerator.ContainerFromItem(item) as ListViewItem;
                if (row != null)
                {
                    var dimensionCombobox = GetVisualChild<ComboBox>(row, 0);
                    var hierarchyCombobox = GetVisualChild<ComboBox>(row, 1);

                    if (dimensionCombobox != null && hierarchyCombobox != null)
                    {
                        var cubeDimension = dimensionCombobox.Text;
                        var cubeHierarchy = hierarchyCombobox.Text;

                        this.SelectedOption.Reference.Cell[index].UpdateElementName(cubeDimension, cubeHierarchy);
                    }
                }

                index++;
            }
        }

        /// <summary>
        /// Depth-first search for the childNum-th element of type T below parent, counting from 0
        /// at each level and passing the remaining index into each branch. In a row Grid, asking
        /// for 1 counts the first ComboBox as 0, finds no ComboBox inside it, then returns the
        /// second one.
        /// </summary>
        static T GetVisualChild<T>(DependencyObject parent, int childNum) where  T : DependencyObject
        {
            int counter = 0;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T)
                {
                    if (counter == childNum)
                    {
                        return child as T;
                    }
                    counter++;
                }
                var childOfChild = GetVisualChild<T>(child, childNum - counter);
                if (childOfChild != null)
                {
                    return childOfChild;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds an MDX query on the selected reference cube with one axis holding a single tuple
        /// of the reference members, runs it, and writes the first result cell into the value box,
        /// showing "0" for an empty cell. Any failure, such as no cube selected, shows "Invalid
        /// cell." and logs the exception.
        /// </summary>
        private async void Btn_Preview_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Reads the row ComboBoxes first so the query uses what is on screen, not the
                // members as they stood at the last OK.
                this.UpdateReferenceCell();
                var mdxQuery = new MDXQuery(this.cubeCombo.SelectedValue.ToString());
                MDX.Axis axis = new MDX.Axis(false);

                Pelbedex.TM1.MDX.Tuple tuple = new Pelbedex.TM1.MDX.Tuple();
                tuple.AddMembers(this.SelectedOption.Reference.Cell);
                axis.AddTuple(tuple);
                mdxQuery.AddAxis(axis);

                string mdx = mdxQuery.ToMDX();

                var mdxResult = await instance.ExecuteMDX(mdx);
                if (mdxResult.Cells[0].Value == null)
                {
                    this.valueBox.Text = "0";
                }
                else
                {
                    this.valueBox.Text = mdxResult.Cells[0].Value.ToString();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Invalid cell.", "Preview data", MessageBoxButton.OK, MessageBoxImage.Hand);

                Pelbedex.TM1.AddIn.Error(ex, "Error generated when generating formula preview");
            }
        }
    }
}
