/*
 * A WPF dialog that turns one selected cell formula into a data-spreading command string. The
 * constructor loads cube names, fills the option list and picks the first option. Setting
 * SelectedOption then shows or hides the direction, update-action, value and reference controls to
 * match. For options with a Reference, the cube combo box and a list of dimension rows choose a
 * target cell, and each row's hierarchy and element combo boxes fill from two caches read from the
 * server on demand. OK copies the control state into the option, checks the reference rows, builds
 * SpreadingCommand and closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Pelbedex.TM1.DataSpreading;

namespace Pelbedex.TM1.UI
{
    /// <summary>
    /// Interaction logic for DataSpreading.xaml
    /// </summary>
    public partial class DataSpreading : Window, INotifyPropertyChanged
    {
        string spreadingCommand;

        /// <summary>
        /// Within this class it is assigned only when OK builds a non-empty command, so callers
        /// should read it only after the dialog returned true.
        /// </summary>
        public string SpreadingCommand
        {
            get { return spreadingCommand; }
            set { spreadingCommand = value; }
        }


        /// <summary>
        /// Server connection looked up by the formula's instance name; its Cubes map feeds the cube
        /// list, dimension and hierarchy lookups, element reads and the MDX test query.
        /// </summary>
        private API.Instance instance;

        /// <summary>
        /// The formula the dialog was opened for; its Cube and Tuple give the default reference
        /// cell whenever the formula's own cube is selected.
        /// </summary>
        private DB.DBFormula dbFormula;

        private List<string> _cubesList;
        /// <summary>
        /// Bound list of cube names. The setter raises PropertyChanged only when a different list
        /// object is assigned, so changing the items of the same list does not notify the binding.
        /// </summary>
        public List<string> CubesList
        {
            get { return _cubesList; }
            set
            {
                if (_cubesList != value)
                {
                    _cubesList = value;
                    OnPropertyChanged();
                }
            }
        }

        // Cache for dimensions and hierarchies
        private Dictionary<string, List<string>> dimensionHierarchies = new Dictionary<string, List<string>>();
        /// <summary>
        /// Element names per hierarchy, keyed as "dimension:hierarchy", for example
        /// "Period:Period". The keys compare case-sensitively, while server lookups ignore case.
        /// </summary>
        private Dictionary<string, List<string>> hierarchyElements = new Dictionary<string, List<string>>();

        private DataSpreadOption _selectedOption;
        /// <summary>
        /// Assigning a different option refreshes control visibility and value text through
        /// upDateGridVisibility. The reference cube and cell are reset separately, in
        /// cbOption_SelectionChanged.
        /// </summary>
        public DataSpreadOption SelectedOption
        {
            get { return _selectedOption; }
            set
            {
                if (_selectedOption != value)
                {
                    _selectedOption = value;
                    OnPropertyChanged();
                    upDateGridVisibility();
                }
            }
        }

        /// <summary>
        /// Order matters here. The instance must be set before PopulateCubes, and the option list
        /// must exist before index 0 is selected. Both SelectionChanged handlers are attached only
        /// after that first selection, so the initial option does not run cbOption_SelectionChanged
        /// or cbCube_SelectionChanged.
        /// </summary>
        public DataSpreading(DB.DBFormula db)
        {
            InitializeComponent();

            this.DataContext = this;

            instance = API.Instances.Current[db.Instance];
            dbFormula = db;

            PopulateCubes();

            //get all options
            this.optionComboBox.ItemsSource = DataSpreadOptions.GetOptions();
            this.optionComboBox.DisplayMemberPath = "Name";

            //update th
            descriptionLabel.Text = string.Format(@"Selected cell for {0} is ""{1}""", db.Cube, db.ToString());

            // Selecting index 0 happens before the handler is attached, so SelectedOption is
            // copied from the combo box by hand on the next line.
            this.optionComboBox.SelectedIndex = 0;//chose the first option
            SelectedOption = this.optionComboBox.SelectedItem as DataSpreadOption;
            optionComboBox.SelectionChanged += cbOption_SelectionChanged;


            //Hook events
            cubeComboBox.SelectionChanged += cbCube_SelectionChanged;

            dbFormula = db;
        }

        /// <summary>
        /// Acts only for options with a Reference and a selected cube. It first caches the
        /// hierarchies of every dimension of the new cube. It then stores the cube name with the
        /// casing of the instance.Cubes key. Finally it rebuilds Reference.Cell: the formula's own
        /// tuple when the cube equals the formula's cube ignoring case, otherwise one row per cube
        /// dimension with the hierarchy set to the dimension name and an empty element.
        /// </summary>
        void cbCube_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SelectedOption != null && SelectedOption.Reference != null && cubeComboBox.SelectedValue != null)
            {
                //update the cube reference
                string newCube = cubeComboBox.SelectedValue.ToString();

                if (!string.IsNullOrEmpty(newCube))
                {
                    // Get the dimensions from the cached instance
                    if (instance != null && instance.Cubes != null)
                    {
                        // Refresh dimension cache for the new cube
                        var cubeInfo = instance.Cubes[newCube];
                        // LoadHierarchies reads cubeComboBox.SelectedValue, which already holds
                        // the new cube here, and it skips dimensions that are already cached.
                        foreach (var dimension in cubeInfo.Dimensions)
                        {
                            LoadHierarchies(dimension.Name);
                        }

                        // Case-insensitive lookup, so a selected "sales" is stored as the key
                        // "Sales" if that is how instance.Cubes spells it.
                        var dbCube = instance.Cubes.Keys.FirstOrDefault(s => string.Equals(s, newCube, StringComparison.OrdinalIgnoreCase));

                        if (!string.IsNullOrEmpty(dbCube))
                        {
                            SelectedOption.Reference.Cube = dbCube;
                            newCube = dbCube;
                        }
                        else
                        {
                            SelectedOption.Reference.Cube = newCube;
                        }
                    }
                    else
                    {
                        SelectedOption.Reference.Cube = newCube;
                    }

                    //check is the original cube is selected
                    if (string.Equals(newCube, dbFormula.Cube, StringComparison.OrdinalIgnoreCase))
                    {
                        //need to set the tuple to the selected cell
                        SelectedOption.Reference.Cell.Clear();

                        // Each member is copied into a new TM1.Member, so editing the reference
                        // rows leaves the formula's own tuple objects untouched.
                        foreach (TM1.IMember memberFormula in dbFormula.Tuple)
                        {
                            TM1.Member member = new TM1.Member(memberFormula.Dimension, memberFormula.Hierarchy, memberFormula.Element);

                            SelectedOption.Reference.Cell.Add(member);
                        };
                    }
                    else
                    {
                        SelectedOption.Reference.Cell.Clear();

                        // Get the dimensions from the cached instance
                        var cubeInfo = instance.Cubes[newCube];
                        foreach (var dimension in cubeInfo.Dimensions)
                        {
                            // An empty element marks the row as unfilled; btOk_Click refuses to
                            // build a command until every such row has an element.
                            TM1.Member member = new TM1.Member(dimension.Name, dimension.Name, "");

                            SelectedOption.Reference.Cell.Add(member);
                        }
                    }
                }

            }
            // Refreshes the list view so its rows show the rebuilt Cell collection.
            cellsListView.Items.Refresh();
        }

        // Method to populate the CubesList with available cubes
        private void PopulateCubes()
        {
            // Names are sorted with the default string comparer. With no instance or no cubes an
            // empty list is bound, so CubesList is never left null by this method.
            if (instance != null && instance.Cubes != null && instance.Cubes.Count > 0)
            {
                // Get all cube names from the instance
                CubesList = instance.Cubes.Keys.OrderBy(s => s).ToList();
            }
            else
            {
                // Fallback to empty list if we can't load cubes
                CubesList = new List<string>();
            }
        }

        /// <summary>
        /// Resets the newly chosen option's reference to the formula's cube. If that cube is in
        /// CubesList, it selects the cube and copies the formula tuple into Reference.Cell. Setting
        /// cubeComboBox.SelectedValue can itself run cbCube_SelectionChanged, which rebuilds Cell,
        /// but the Clear and copy that follow leave Cell equal to the formula tuple either way.
        /// </summary>
        void cbOption_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectedOption = this.optionComboBox.SelectedItem as DataSpreadOption;

            if (SelectedOption.Reference != null)
            {
                //update the reference with the selected cube
                SelectedOption.Reference.Cube = dbFormula.Cube;

                //update the combobox
                if (CubesList != null)
                {
                    string selectedCube = CubesList.FirstOrDefault(IsCubeMatch);

                    if (selectedCube != null)
                    {
                        cubeComboBox.SelectedValue = selectedCube;

                        SelectedOption.Reference.Cell.Clear();

                        foreach (TM1.IMember memberFormula in dbFormula.Tuple)
                        {
                            TM1.Member member = new TM1.Member(memberFormula.Dimension, memberFormula.Hierarchy, memberFormula.Element);

                            SelectedOption.Reference.Cell.Add(member);
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Copies the control state into SelectedOption and validates the reference rows. It then
        /// builds the command in a fixed order: Code, update operator, direction letters or "(1)",
        /// Value, then ";" and Value2. For example, Code "C" with UpdateAction 1, Left and Down
        /// checked, Value 10 and Value2 5 gives "C*LD10;5". With no option selected, the dialog
        /// closes with true and sets no command.
        /// </summary>
        private void btOk_Click(object sender, RoutedEventArgs e)
        {

            if (SelectedOption != null)
            {
                //update the value before building the command
                if (SelectedOption.Value.HasValue && !string.IsNullOrEmpty(valueTextBox.Text))
                {
                    double dblVal;
                    if (double.TryParse(valueTextBox.Text, out dblVal))
                    {
                        SelectedOption.Value = Convert.ToDouble(valueTextBox.Text);
                    }
                }

                if (SelectedOption.Value2.HasValue && !string.IsNullOrEmpty(valueTextBox2.Text))
                {
                    double dblVal;
                    if (double.TryParse(valueTextBox2.Text, out dblVal))
                    {
                        SelectedOption.Value2 = Convert.ToDouble(valueTextBox2.Text);
                    }
                }

                //update te direction before building the command
                if (SelectedOption.Direction != null && directionPanel.Visibility == Visibility.Visible)
                {
                    if (SelectedOption.Direction.AllLeaf.HasValue)
                    {
                        // For all-leaf options, only AllLeaf is read; the four arrow flags and
                        // NoDirection keep their values.
                        SelectedOption.Direction.AllLeaf = allLeafCheckBox.IsChecked.HasValue ? allLeafCheckBox.IsChecked.Value : false;
                    }
                    else
                    {
                        SelectedOption.Direction.Left = leftCheckBox.IsChecked.HasValue ? leftCheckBox.IsChecked.Value : false;
                        SelectedOption.Direction.Right = rightCheckBox.IsChecked.HasValue ? rightCheckBox.IsChecked.Value : false;
                        SelectedOption.Direction.Up = upCheckBox.IsChecked.HasValue ? upCheckBox.IsChecked.Value : false;
                        SelectedOption.Direction.Down = downCheckBox.IsChecked.HasValue ? downCheckBox.IsChecked.Value : false;

                        //make sure that if everything is false to set the NoDirection
                        if (SelectedOption.Direction.Left == false && SelectedOption.Direction.Right == false &&
                            SelectedOption.Direction.Up == false && SelectedOption.Direction.Down == false)
                        {
                            // With no arrow checked, no letters would be added anyway. Setting
                            // NoDirection also hides the direction panel if upDateGridVisibility
                            // runs for this option again.
                            SelectedOption.Direction.NoDirection = true;
                        }
                        else
                        {
                            SelectedOption.Direction.NoDirection = false;
                        }
                    }
                }

                //update UpdateAction
                if (SelectedOption.UpdateAction.HasValue)
                {
                    // The radios map in order to 0, 1 and 2. With none checked, UpdateAction keeps
                    // its previous value.
                    if (overwriteRadio.IsChecked == true)
                    {
                        SelectedOption.UpdateAction = 0;
                    }
                    else if (addRadio.IsChecked == true)
                    {
                        SelectedOption.UpdateAction = 1;
                    }
                    else if (clearRadio.IsChecked == true)
                    {
                        SelectedOption.UpdateAction = 2;
                    }
                }

                //update reference before building the command
                if (SelectedOption.Reference != null)
                {
                    //make sure the correct cube is selected
                    if (cubeComboBox.SelectedValue != null)
                    {
                        // The combo box's current value overrides whatever cube the selection
                        // handlers stored.
                        SelectedOption.Reference.Cube = cubeComboBox.SelectedValue.ToString();
                    }

                    //check if the coordinates have been updated
                    UpdateReferenceFromListView();

                    //check if there is a value for each
                    bool bAllOk = true;
                    // Collects every dimension whose row lacks a hierarchy or element, so the
                    // warning lists them all at once.
                    List<string> lsDimension = new List<string>();
                    foreach (TM1.Member cellElement in SelectedOption.Reference.Cell)
                    {
                        if (string.IsNullOrEmpty(cellElement.Hierarchy))
                        {
                            // A blank hierarchy defaults to the dimension name. In practice a row
                            // fails the check below only for a blank element, or for a blank
                            // dimension and hierarchy together.
                            cellElement.Hierarchy = cellElement.Dimension; //make sure the hierarchy is populated
                        }
                        if (string.IsNullOrEmpty(cellElement.Hierarchy) || string.IsNullOrEmpty(cellElement.Element))
                        {
                            bAllOk = false;
                            lsDimension.Add(cellElement.Dimension);
                        }
                    }

                    if (!bAllOk)
                    {
                        MessageBox.Show("Hierarchy Error: Check to make sure that all cells are populated with hierarchy and element for dimensions\n\n" + string.Join("\n", lsDimension), "Selected Cell Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                        // Returning here keeps the dialog open and sets no command.
                        return;
                    }
                }

                //build the command before resurning it
                string strRule = "";
                if (!string.IsNullOrEmpty(SelectedOption.Code)) //basic command
                {
                    strRule += SelectedOption.Code;
                }

                if (SelectedOption.UpdateAction.HasValue)
                {
                    // UpdateAction 0 comes from the first radio button, 1 from the second and 2
                    // from the third; Subtract is "~", as the spreading operator reads it.
                    if (SelectedOption.UpdateAction == 0)
                    {
                        strRule += @"+";
                    }
                    else if (SelectedOption.UpdateAction == 1) //Multiply
                    {
                        strRule += @"*";
                    }
                    else if (SelectedOption.UpdateAction == 2) //Subtract
                    {
                        strRule += @"~";
                    }
                }

                if (SelectedOption.Direction != null && !SelectedOption.Direction.NoDirection)
                {
                    if (SelectedOption.Direction.AllLeaf.HasValue)
                    {
                        // AllLeaf true appends "(1)"; false appends nothing.
                        strRule += SelectedOption.Direction.AllLeaf == true ? @"(1)" : "";
                    }
                    else
                    {
                        // Letters always come out in L, R, U, D order, whichever boxes were ticked
                        // first.
                        if (SelectedOption.Direction.Left == true) { strRule += @"L"; }
                        if (SelectedOption.Direction.Right == true) { strRule += @"R"; }
                        if (SelectedOption.Direction.Up == true) { strRule += @"U"; }
                        if (SelectedOption.Direction.Down == true) { strRule += @"D"; }
                    }
                }

                if (SelectedOption.Value.HasValue)
                {
                    // The double is appended with its current-culture ToString, so 1500.5 becomes
                    // "1500.5" under a culture with a dot decimal separator and "1500,5" under one
                    // with a comma.
                    strRule += SelectedOption.Value;
                }

                if (SelectedOption.Value2.HasValue)
                {
                    // The semicolon separates Value2 from Value. An option with Value2 but no
                    // Value would produce a part that starts with ";".
                    strRule += @";" + SelectedOption.Value2;
                }



                //test the string
                if (!string.IsNullOrEmpty(strRule))
                {
                    this.SpreadingCommand = strRule;
                }
                else
                {
                    // An empty command is refused and the dialog stays open.
                    MessageBox.Show(@"This option will erase the value of the cell.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            // Setting DialogResult requires the window to have been opened with ShowDialog; the
            // caller reads SpreadingCommand once that call returns true.
            this.DialogResult = true;
            this.Close();
        }

        private void btCancel_Click(object sender, RoutedEventArgs e)
        {
            // A false result tells the caller to ignore SpreadingCommand.
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Shapes the controls to the selected option. The direction panel is hidden when there is
        /// no direction, shows only the all-leaf box when AllLeaf is set, and otherwise shows the
        /// four arrows. The update-action radios and the two value rows appear only for the values
        /// the option defines, and the value boxes are refilled from the option. For options with a
        /// Reference, it fills an empty reference cube from the formula and selects that cube.
        /// </summary>
        void upDateGridVisibility()
        {
            if (SelectedOption == null) { return; }

            //update the visibility of th directionPanel
            if (SelectedOption.Direction == null || SelectedOption.Direction.NoDirection)
            {
                // Hidden keeps the panel's layout space, unlike the Collapsed used for the
                // individual boxes inside it.
                directionPanel.Visibility = Visibility.Hidden;
            }
            else if (SelectedOption.Direction.AllLeaf.HasValue)
            {
                directionPanel.Visibility = Visibility.Visible;
                allLeafCheckBox.Visibility = Visibility.Visible;
                leftCheckBox.Visibility = Visibility.Collapsed;
                rightCheckBox.Visibility = Visibility.Collapsed;
                upCheckBox.Visibility = Visibility.Collapsed;
                downCheckBox.Visibility = Visibility.Collapsed;
            }
            else if (!SelectedOption.Direction.AllLeaf.HasValue)
            {
                directionPanel.Visibility = Visibility.Visible;
                allLeafCheckBox.Visibility = Visibility.Collapsed;
                leftCheckBox.Visibility = Visibility.Visible;
                rightCheckBox.Visibility = Visibility.Visible;
                upCheckBox.Visibility = Visibility.Visible;
                downCheckBox.Visibility = Visibility.Visible;
            }

            //update the visibility of th RadioButtons
            if (!SelectedOption.UpdateAction.HasValue)
            {
                updateActionPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                updateActionPanel.Visibility = Visibility.Visible;
            }

            //update the visibility of th value()1 or 2)
            if (!SelectedOption.Value.HasValue && !SelectedOption.Value2.HasValue)
            {
                // The panel is hidden only when neither value exists; either branch below makes it
                // visible again.
                valuePanel.Visibility = Visibility.Hidden;
            }
            //top val
            if (SelectedOption.Value.HasValue)
            {
                valuePanel.Visibility = Visibility.Visible;
                valueLabel.Visibility = Visibility.Visible;
                valueTextBox.Visibility = Visibility.Visible;
                valueLabel.Text = SelectedOption.ValueLabel;
                // The text is rewritten from the option, so anything typed for the previously
                // selected option is replaced.
                valueTextBox.Text = SelectedOption.Value.ToString();
            }
            else
            {
                valueLabel.Visibility = Visibility.Hidden;
                valueTextBox.Visibility = Visibility.Hidden;

            }
            //bottom values
            if (SelectedOption.Value2.HasValue)
            {
                valuePanel.Visibility = Visibility.Visible;
                valueLabel2.Visibility = Visibility.Visible;
                valueTextBox2.Visibility = Visibility.Visible;
                valueLabel2.Text = SelectedOption.ValueLabel2;
                valueTextBox2.Text = SelectedOption.Value2.ToString();
            }
            else
            {
                valueLabel2.Visibility = Visibility.Hidden;
                valueTextBox2.Visibility = Visibility.Hidden;
            }

            //update the reference list
            if (SelectedOption.Reference != null)
            {
                // Cubes are reloaded only when the list is empty, for example if the instance had
                // no cubes when the dialog was built.
                if (CubesList == null || CubesList.Count == 0)
                {
                    PopulateCubes();
                }
            }

            if (SelectedOption.Reference != null)
            {
                // An option whose reference has no cube starts on the formula's cube.
                if (string.IsNullOrEmpty(SelectedOption.Reference.Cube))
                {
                    SelectedOption.Reference.Cube = dbFormula.Cube;
                }

                if (CubesList != null)
                {
                    string selectedCube = CubesList.FirstOrDefault(IsCubeMatchSelectedOption);

                    if (selectedCube != null)
                    {
                        // Once the handler is attached, a change of SelectedValue here runs
                        // cbCube_SelectionChanged and rebuilds the reference cell.
                        cubeComboBox.SelectedValue = selectedCube;
                    }
                }

            }


            // The calculate button appears only for the option whose Code equals "Reference"
            // exactly, with case-sensitive comparison.
            if (SelectedOption.Code == "Reference")
            {
                calculateButton.Visibility = Visibility.Visible;
            }
            else
            {
                calculateButton.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Predicate for FirstOrDefault that compares a cube name with the formula's cube, ignoring
        /// case.
        /// </summary>
        private bool IsCubeMatch(string cube)
        {
            return string.Equals(cube, dbFormula.Cube, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads SelectedOption.Reference, so it is used only after the caller has checked that a
        /// reference exists.
        /// </summary>
        private bool IsCubeMatchSelectedOption(string cube)
        {
            return string.Equals(cube, SelectedOption.Reference.Cube, StringComparison.OrdinalIgnoreCase);
        }

        // INotifyPropertyChanged implementation
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the property name, so CubesList and SelectedOption notify
        /// under their own names.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Caches, once per dimension name, a list that starts with the dimension name itself,
        /// followed by the names of that dimension's hierarchies in the currently selected cube.
        /// The default entry is stored before the server lookup, so if the lookup throws, the
        /// dimension keeps just that one entry and is not tried again. Errors are logged, not
        /// shown.
        /// </summary>
        private void LoadHierarchies(string dimension)
        {
            try
            {
                if (instance != null && !string.IsNullOrEmpty(dimension) && !dimensionHierarchies.ContainsKey(dimension))
                {
                    dimensionHierarchies[dimension] = new List<string> { dimension }; // Add default

                    // Find dimension in the selected cube
                    var dim = instance.Cubes[cubeComboBox.SelectedValue.ToString()].Dimensions.FirstOrDefault(d => string.Equals(d.Name, dimension, StringComparison.OrdinalIgnoreCase));

                    // Get hierarchies
                    foreach (var hierarchy in dim.Hierarchies)
                    {
                        // Duplicates are skipped. A dimension "Region" with hierarchies "Region"
                        // and "City" caches ["Region", "City"].
                        if (!dimensionHierarchies[dimension].Contains(hierarchy.Name))
                        {
                            dimensionHierarchies[dimension].Add(hierarchy.Name);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Pelbedex.TM1.AddIn.Error(ex, "Hierarchies for dimension {0}", dimension);
            }
        }

        /// <summary>
        /// Reads the element names of one hierarchy in the currently selected cube and caches them
        /// under "dimension:hierarchy". Dimension and hierarchy are matched ignoring case, but the
        /// key uses the caller's spelling. A missing cube, dimension or hierarchy leaves the cache
        /// unchanged, so callers check ContainsKey afterwards. Server read errors are logged; any
        /// other error shows a message box.
        /// </summary>
        private async Task LoadElements(string dimension, string hierarchy)
        {
            try
            {
                if (instance != null && !string.IsNullOrEmpty(dimension) && !string.IsNullOrEmpty(hierarchy))
                {
                    // For dimension "Period" and hierarchy "Month", the key is "Period:Month".
                    string key = $"{dimension}:{hierarchy}";
                    if (!hierarchyElements.ContainsKey(key))
                    {
                        // The list is stored only after the server read has finished. A call made
                        // while a read is awaiting reads the server as well, and a read that fails
                        // is tried again by a later call.
                        List<string> elementNames = new List<string>();

                        // Get cube information
                        string cube = cubeComboBox.SelectedValue?.ToString();
                        // Nothing is cached when no cube is selected or the selected cube is not
                        // in instance.Cubes.
                        if (!string.IsNullOrEmpty(cube) && instance.Cubes.ContainsKey(cube))
                        {
                            var dim = instance.Cubes[cube].Dimensions.FirstOrDefault(d => string.Equals(d.Name, dimension, StringComparison.OrdinalIgnoreCase));
                            if (dim != null)
                            {
                                var hier = dim.Hierarchies.FirstOrDefault(h => string.Equals(h.Name, hierarchy, StringComparison.OrdinalIgnoreCase));
                                if (hier != null)
                                {
                                    try
                                    {
                                        // Get elements for the hierarchy
                                        API.Element[] elements = await instance.GetHierarchyElements(dim.Name, hier.Name);

                                        // Add element names to the cache
                                        foreach (var element in elements)
                                        {
                                            elementNames.Add(element.Name);
                                        }
                                        // An empty element array still stores an empty list, so
                                        // that hierarchy is not read again.
                                        hierarchyElements[key] = elementNames;
                                    }
                                    catch (Exception ex)
                                    {
                                        Pelbedex.TM1.AddIn.Error(ex, "Hierarchy with {0}:{1}", dim.Name, hier.Name);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error : {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Binds a row's hierarchy combo box to the cached hierarchy list of the member's dimension
        /// and shows the member's hierarchy. When the hierarchy is blank, it shows the dimension
        /// name and also stores it in the member.
        /// </summary>
        private void PopulateHierarchyComboBox(Member member, ComboBox hierarchyComboBox)
        {
            if (member != null)
            {
                // Ensure the hierarchies list is populated
                LoadHierarchies(member.Dimension);

                // The cache is checked again because LoadHierarchies adds nothing for an empty
                // dimension or a null instance.
                if (dimensionHierarchies.ContainsKey(member.Dimension))
                {
                    hierarchyComboBox.ItemsSource = dimensionHierarchies[member.Dimension];
                    if (!string.IsNullOrEmpty(member.Hierarchy))
                    {
                        // Returning early means an existing hierarchy is never replaced by the
                        // default.
                        hierarchyComboBox.Text = member.Hierarchy;
                        return;
                    }

                    // Default the hierarchy to the dimension name
                    hierarchyComboBox.Text = member.Dimension;
                    // Storing the default in the member means btOk_Click sees a hierarchy even if
                    // the user never opens the box.
                    member.Hierarchy = member.Dimension;
                }
            }
        }

        /// <summary>
        /// Updates the SelectedOption.Reference.Cell collection based on the ListView items
        /// </summary>
        private void UpdateReferenceFromListView()
        {
            if (SelectedOption == null || SelectedOption.Reference == null)
                return;

            // Cell and the ListView items are in the same order through the ItemsSource binding.
            // Index advances for every row, so it stays on the item's position.
            int index = 0;
            foreach (var item in cellsListView.Items)
            {
                // ContainerFromItem returns null for rows whose container has not been generated,
                // such as rows scrolled out of a virtualizing list. Those rows keep their current
                // Cell values.
                var listViewItem = cellsListView.ItemContainerGenerator.ContainerFromItem(item) as ListViewItem;
                if (listViewItem != null)
                {
                    // Indexes 0 and 1 take the first and second ComboBox found in the row, so the
                    // row template must place the hierarchy box before the element box.
                    var comboBoxHierarchy = FindVisualChild<ComboBox>(listViewItem, 0);
                    var comboBoxElement = FindVisualChild<ComboBox>(listViewItem, 1);

                    if (comboBoxHierarchy != null && comboBoxElement != null)
                    {
                        string selectedHierarchy = comboBoxHierarchy.Text;
                        string selectedElement = comboBoxElement.Text;

                        // Update the corresponding Member object in the collection
                        SelectedOption.Reference.Cell[index].UpdateElementName(selectedHierarchy, selectedElement);
                    }
                }

                index++;
            }
        }

        /// <summary>
        /// Reads the value of the reference cell from TM1 and shows it
        /// </summary>
        private async void EnsureCellContainsValues()
        {
            // Builds a single-tuple MDX query for the reference cell on the selected cube, runs
            // it, and writes the first returned cell's value into valueTextBox. Being async void,
            // it returns to the button handler at the first await. Every error, including having
            // no cube selected, is therefore caught here, shown and logged, because no caller
            // could observe it.
            try
            {
                // Update the reference based on the ListView content
                UpdateReferenceFromListView();
                
                // Create an MDX query to get the value of the cell
                var query = new TM1.MDX.MDXQuery(cubeComboBox.SelectedValue.ToString());
                var axis = new TM1.MDX.Axis(false);
                var tuple = new TM1.MDX.Tuple();

                // Use the ListView items to construct the query
                tuple.AddMembers(SelectedOption.Reference.Cell);

                axis.AddTuple(tuple);
                query.AddAxis(axis);

                // Execute the query
                var result = await instance.ExecuteMDX(query.ToMDX());

                // Extract the value from the result and update the UI
                var value = result;
                if (value.Cells[0].Value == null)
                {
                    // "<Empty>" does not parse as a double, so a later OK leaves Value unchanged,
                    // while a numeric result becomes the new Value.
                    valueTextBox.Text = "<Empty>";
                }
                else
                {
                    valueTextBox.Text = value.Cells[0].Value.ToString();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error test reference", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Pelbedex.TM1.AddIn.Error(ex, "Error test reference");
            }
        }

        /// <summary>
        /// Fire-and-forget; the handler returns before the query finishes.
        /// </summary>
        private void btTestReference_Click(object sender, RoutedEventArgs e)
        {
            EnsureCellContainsValues();
        }

        /// <summary>
        /// The row's Member comes from the DataContext of the combo box's immediate visual parent,
        /// so the template must keep the combo box directly inside the row element.
        /// </summary>
        private void cbHierarchy_Loaded(object sender, RoutedEventArgs e)
        {
            // Only load hierarchies when the control is first loaded
            var comboBox = sender as ComboBox;
            if (comboBox != null)
            {
                var parent = VisualTreeHelper.GetParent(comboBox) as FrameworkElement;
                if (parent != null)
                {
                    var member = parent.DataContext as Member;
                    if (member != null)
                    {
                        PopulateHierarchyComboBox(member, comboBox);
                    }
                }
            }
        }

        /// <summary>
        /// Stores the chosen hierarchy in the row's Member. It then finds the element combo box as
        /// the first ComboBox in column 2 of the same Grid, loads that hierarchy's elements and
        /// binds them. Member.Element is left unchanged here.
        /// </summary>
        private async void cbHierarchy_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = sender as ComboBox;
            if (comboBox != null && comboBox.SelectedItem != null)
            {
                var parent = VisualTreeHelper.GetParent(comboBox) as FrameworkElement;
                if (parent != null)
                {
                    var member = parent.DataContext as Member;
                    if (member != null)
                    {
                        member.Hierarchy = comboBox.SelectedItem.ToString();

                        // Find the element ComboBox in the same row
                        ComboBox elementComboBox = null;
                        var grid = parent as Grid;
                        if (grid != null)
                        {
                            foreach (var child in grid.Children)
                            {
                                if (child is ComboBox && Grid.GetColumn((UIElement)child) == 2)
                                {
                                    elementComboBox = child as ComboBox;
                                    break;
                                }
                            }

                            if (elementComboBox != null)
                            {
                                // Load elements for the selected dimension and hierarchy
                                await LoadElements(member.Dimension, member.Hierarchy);

                                // Update the element ComboBox's ItemsSource
                                string key = $"{member.Dimension}:{member.Hierarchy}";
                                if (hierarchyElements.ContainsKey(key))
                                {
                                    elementComboBox.ItemsSource = hierarchyElements[key];
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills an element combo box when its row already has both a dimension and a hierarchy.
        /// The member's current element is reselected only when it appears in the list with the
        /// same casing, because List.Contains compares strings ordinally.
        /// </summary>
        private async void cbElement_Loaded(object sender, RoutedEventArgs e)
        {
            // Load the element options when the control is first loaded
            var comboBox = sender as ComboBox;
            if (comboBox != null)
            {
                var parent = VisualTreeHelper.GetParent(comboBox) as FrameworkElement;
                if (parent != null)
                {
                    var member = parent.DataContext as Member;
                    if (member != null && !string.IsNullOrEmpty(member.Dimension) && !string.IsNullOrEmpty(member.Hierarchy))
                    {
                        // Ensure elements are loaded for this hierarchy
                        await LoadElements(member.Dimension, member.Hierarchy);

                        string key = $"{member.Dimension}:{member.Hierarchy}";
                        if (hierarchyElements.ContainsKey(key))
                        {
                            comboBox.ItemsSource = hierarchyElements[key];

                            // Restore the current selected element if it exists
                            if (!string.IsNullOrEmpty(member.Element) && hierarchyElements[key].Contains(member.Element))
                            {
                                comboBox.SelectedItem = member.Element;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks the children in order. A direct child of type T is returned when it is the
        /// index-th T at this level; otherwise it increments the count. Every child's subtree is
        /// then searched with the index reduced by the count so far. Matches inside a subtree are
        /// not added to this level's count. Index 0 returns the first T in depth-first pre-order.
        /// For two ComboBoxes directly under a row Grid, index 1 skips the first box and returns
        /// the second, as long as the first box's own subtree holds no ComboBox.
        /// </summary>
        private T FindVisualChild<T>(DependencyObject parent, int index) where T : DependencyObject
        {
            int childCount = 0;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typedChild)
                {
                    if (childCount == index)
                        return typedChild;
                    childCount++;
                }
                var result = FindVisualChild<T>(child, index - childCount);
                if (result != null)
                    return result;
            }
            return null;
        }
    }
}
