/*
 * Edits a working copy of a button action in a modal dialog and writes the result back to the
 * public TM1Action property only when OK is pressed. The constructor fills the server list, the
 * action mode, the process list, the parameter rows and the mapping rows from the copy, with
 * IgnoreSelectionChanged held true so that most handlers skip that setup. Afterwards the server
 * choice, the Reload button and the constructor each set the shared instance field, and the
 * process drop-down, parameter fetch and workbook browser all query that instance. The backing
 * lists are plain List<T> objects bound as ItemsSource, so every change to them is followed by
 * Items.Refresh() to redraw the control. On OK, the parameter and mapping rows are flattened into
 * string lists on the copy.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Pelbedex.TM1.API;
using ExcelDataReader;

namespace Pelbedex.TM1.Button
{
    /// <summary>
    /// Interaction logic for ButtonUI.xaml
    /// </summary>
    public partial class ButtonUI : Window
    {
        /// <summary>
        /// One row of the parameter grid; Value is bound two-way to the grid's text box, so edits
        /// land here and are read back on OK.
        /// </summary>
        public class TIParameter
        {
            public string Name { get; set; }
            public string Prompt { get; set; }
            public string Type { get; set; }
            public string Value { get; set; }

            /// <summary>
            /// Grid label that prefers Prompt and falls back to Name, e.g. an empty Prompt with
            /// Name "pYear" and Type "Numeric" gives "pYear (Numeric)". Rows rebuilt from saved
            /// literals have no Prompt, so they always show Name.
            /// </summary>
            public string NameType
            {
                get
                {
                    string name_prompt = "";
                    if (!string.IsNullOrEmpty(Prompt)) name_prompt = Prompt;
                    else name_prompt = Name;
                    return name_prompt + " (" + Type + ")";
                }
            }
        }

        /// <summary>
        /// One row of the mapping grid; new rows start with the resource defaults below and are
        /// saved in this property order as six strings.
        /// </summary>
        public class NavigationMapping
        {
            public string SourceType { get; set; } = Properties.Resources.ValueItemSourceCell;
            public string SourceObject { get; set; } = Properties.Resources.ValueItemBlank;
            public string TargetType { get; set; } = Properties.Resources.ValueItemSourceCell;
            public string TargetObject { get; set; } = Properties.Resources.ValueItemBlank;
            public string Set { get; set; } = Properties.Resources.ValueItemBlank;
            public string Alias { get; set; } = Properties.Resources.ValueItemBlank;
        }

        /// <summary>
        /// Server names shown in the server combo box, despite the field name.
        /// </summary>
        private List<string> processes = new List<string>();
        /// <summary>
        /// Process names for the process combo box; index 0 is always the Utils.GetDefault()
        /// placeholder after any rebuild.
        /// </summary>
        private List<string> sheets = new List<string>();
        private List<TIParameter> Parameters = new List<TIParameter>();
        /// <summary>
        /// Backs mappingListView directly, so a SelectedIndex from the view is a valid index here.
        /// </summary>
        private List<NavigationMapping> NaviagtionMappings = new List<NavigationMapping>();
        /// <summary>
        /// Sheet names offered in the editable worksheet combo box, filled from the downloaded
        /// workbook.
        /// </summary>
        private List<string> excelSheetsInWorkbook = new List<string>();
        /// <summary>
        /// True until the constructor finishes, so the action, process and worksheet handlers
        /// ignore the selections made during setup; the server handler does not check it.
        /// </summary>
        private bool IgnoreSelectionChanged = true;
        /// <summary>
        /// Server used by the process and application lookups; replaced on server change, on Reload
        /// and by LoadProcessInfoFromModel.
        /// </summary>
        private Instance instance = new Instance();
        private string selectedProcess;
        private string selectedDBServer = Properties.Resources.ValueItemBlank;

        /// <summary>
        /// Working copy that all handlers edit; only cmd_OK_Click publishes it through TM1Action.
        /// </summary>
        private TM1Action tm1action;

        public TM1Action TM1Action { get; set; }

        /// <summary>
        /// Until OK is pressed, TM1Action keeps the object the caller passed in, while edits go to
        /// the result of Helper.DeepCopy.
        /// </summary>
        public ButtonUI(TM1Action tm1action)
        {
            TM1Action = tm1action;

            this.tm1action = Helper.DeepCopy(tm1action);
            InitializeComponent();
            Loaded += ButtonsUI_Loaded;

            //Disable the other navigation tabs
            navigateTab.IsEnabled = false;
            runTiTab.IsEnabled = false;

            //Refresh the sever list
            foreach (var pair in Instances.Current)
            {
                this.processes.Add(pair.Key);
            }
            // A saved server that is no longer among the current instances is still listed, so the
            // stored choice can be shown and kept.
            if (!string.IsNullOrEmpty(this.tm1action.Value.TiAction.ServerName) && !processes.Contains(this.tm1action.Value.TiAction.ServerName))
            {
                this.processes.Add(this.tm1action.Value.TiAction.ServerName);
            }

            serverComboBox.ItemsSource = this.processes;

            if (processes.Contains(this.tm1action.Value.TiAction.ServerName))
            {
                // Setting Text runs before the process list and parameters are filled below; any
                // SelectionChanged raised here clears them, so that order has to stay.
                serverComboBox.Text = this.tm1action.Value.TiAction.ServerName;
            }
            else if (processes.Count > 0)
            {
                serverComboBox.Text = processes.First();
            }


            //Refresh the sheets list            
            if (!string.IsNullOrEmpty(this.tm1action.Value.NavigationAction.TargetWorksheetName))
            {
                this.excelSheetsInWorkbook.Add(this.tm1action.Value.NavigationAction.TargetWorksheetName);
            }

            worksheetComboBox.ItemsSource = this.excelSheetsInWorkbook;
            if (!string.IsNullOrEmpty(this.tm1action.Value.NavigationAction.TargetWorksheetName))
            {
                worksheetComboBox.Text = this.tm1action.Value.NavigationAction.TargetWorksheetName;
            }

            // Bindings on the window resolve against the working copy's Value.
            this.DataContext = this.tm1action.Value;
            var doRunTI = this.tm1action.Value.DoRunTI;
            var doNavigate = this.tm1action.Value.DoNavigate;
            // Checks go in this order. For example, DoRunTI, DoNavigate and DoReCalcOnly all true
            // fails the first two tests and lands in Recalculate. If all three are false, no mode
            // is selected and both tabs stay disabled.
            if (doRunTI && !doNavigate)
            {
                actionModeComboBox.SelectedIndex = 1;
                navigateTab.IsEnabled = false;
                runTiTab.IsEnabled = true;
                actionTabControl.SelectedIndex = 1;
            }
            else if (doNavigate && !doRunTI)
            {
                actionModeComboBox.SelectedIndex = 2;
                navigateTab.IsEnabled = true;
                runTiTab.IsEnabled = false;
                actionTabControl.SelectedIndex = 2;
            }
            else if (this.tm1action.Value.DoReCalcOnly)
            {
                actionModeComboBox.SelectedIndex = 0;
                navigateTab.IsEnabled = false;
                runTiTab.IsEnabled = false;
                actionTabControl.SelectedIndex = 0;
            }
            else if (doNavigate && doRunTI)
            {
                actionModeComboBox.SelectedIndex = 3;
                navigateTab.IsEnabled = true;
                runTiTab.IsEnabled = true;
                // Run-and-navigate mode opens on the first tab even though both action tabs are
                // enabled.
                actionTabControl.SelectedIndex = 0;
            }

            // Resolves the stored server name, possibly an Excel reference, into the shared
            // instance.
            LoadProcessInfoFromModel(this.tm1action.Value.TiAction.ServerName);

            this.sheets.Clear();
            this.sheets.Add(Utils.GetDefault());

            //Get process
            if (!string.IsNullOrEmpty(this.tm1action.Value.TiAction.ProcessName))
            {
                this.sheets.Add(this.tm1action.Value.TiAction.ProcessName);
                this.selectedProcess = this.tm1action.Value.TiAction.ProcessName;

                // Saved literals use index 0 for the name, 2 for the type and 3 for the value,
                // matching the layout written in cmd_OK_Click.
                if (this.tm1action.Value.TiAction.ParameterLiterals.Count > 0)
                {
                    foreach (List<string> parameterLiteral in this.tm1action.Value.TiAction.ParameterLiterals)
                    {
                        Parameters.Add(new TIParameter() { Name = parameterLiteral[0], Type = parameterLiteral[2], Value = parameterLiteral[3] });
                    }
                }
            }
            else
            {
                this.selectedProcess = Utils.GetDefault();
            }

            //Get the Mapping
            if (this.tm1action.Value.NavigationAction.MappingLiterals.Count > 0)
            {
                // Each saved mapping literal holds at least six strings in the NavigationMapping
                // property order.
                foreach (var mappingLiteral in this.tm1action.Value.NavigationAction.MappingLiterals)
                {
                    NaviagtionMappings.Add(new NavigationMapping()
                    {
                        SourceType = mappingLiteral[0],
                        SourceObject = mappingLiteral[1],
                        TargetType = mappingLiteral[2],
                        TargetObject = mappingLiteral[3],
                        Set = mappingLiteral[4],
                        Alias = mappingLiteral[5]
                    });
                }
            }

            processComboBox.ItemsSource = this.sheets;
            // Selecting the saved process here does not fetch its parameters, because
            // IgnoreSelectionChanged is still true; the rows come from the literals above.
            processComboBox.SelectedValue = this.selectedProcess;
            parameterListView.ItemsSource = this.Parameters;
            mappingListView.ItemsSource = this.NaviagtionMappings;

            this.selectedDBServer = this.tm1action.Value.NavigationAction.TargetWorkbookName;
            // Clearing the flag last lets user-driven selections reach the handlers from now on.
            IgnoreSelectionChanged = false;
        }

        /// <summary>
        /// Buitton Cancel
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cmd_Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Buitton OK
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cmd_OK_Click(object sender, RoutedEventArgs e)
        {
            // The placeholder and "new" entries are compared lower-cased and without spaces.
            // Either one means no literal process: the parameters are dropped and UseFormula is
            // set, while any existing formulas are kept.
            if (Helper.ToLowerAndRemoveSpaces(this.selectedProcess) == Helper.ToLowerAndRemoveSpaces(Utils.GetDefault())
                || Helper.ToLowerAndRemoveSpaces(this.selectedProcess) == Helper.ToLowerAndRemoveSpaces(Utils.GetNew()))
            {
                tm1action.Value.TiAction.ParameterLiterals = new List<List<string>>();
                tm1action.Value.TiAction.ProcessName = Utils.GetEmpty();
                tm1action.Value.TiAction.UseFormula = true;
            }
            else
            {
                // A named process wins over formulas, so both formula fields are emptied and
                // UseFormula is turned off.
                tm1action.Value.TiAction.ProcessNameFormula = Utils.GetEmpty();
                tm1action.Value.TiAction.ProcessParamFormula = Utils.GetEmpty();

                tm1action.Value.TiAction.ParameterLiterals = new List<List<string>>();
                tm1action.Value.TiAction.UseFormula = false;
                foreach (TIParameter parameter in this.parameterListView.Items)
                {
                    // Five slots per parameter: name, an empty prompt slot, type, then the value
                    // twice. The constructor reads back only slots 0, 2 and 3.
                    tm1action.Value.TiAction.ParameterLiterals.Add(new List<string>
                                    {
                                        parameter.Name,
                                        null,
                                        parameter.Type,
                                        parameter.Value,
                                        parameter.Value
                                    });
                }
            }

            // Mappings are rebuilt from the grid rows each time, with a trailing null as a seventh
            // slot.
            tm1action.Value.NavigationAction.MappingLiterals.Clear();
            foreach (NavigationMapping mapping in this.mappingListView.Items)
            {
                tm1action.Value.NavigationAction.MappingLiterals.Add(new List<string>
                                            {
                                                mapping.SourceType,
                                                mapping.SourceObject,
                                                mapping.TargetType,
                                                mapping.TargetObject,
                                                mapping.Set,
                                                mapping.Alias,
                                                null
                                            });
            }

            // Publishing the working copy here is the only point where the caller's property
            // changes.
            TM1Action = tm1action;

            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// On Change of the Server
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void combobox_Server_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A new server invalidates the loaded process list and parameters, so only the
            // placeholder is left until the drop-down is opened again.
            this.sheets.Clear();
            this.sheets.Add(Utils.GetDefault());
            processComboBox.Items.Refresh();

            this.Parameters.Clear();
            parameterListView.Items.Refresh();

            tm1action.Value.TiAction.ServerName = (string)serverComboBox.SelectedItem;

            try
            {                
                // An unknown server gives a fresh Instance, and the catch does the same
                // if the lookup throws.
                if (Instances.Current.ContainsKey((string)serverComboBox.SelectedItem))
                {
                    this.instance = Instances.Current[(string)serverComboBox.SelectedItem];
                }
                else
                {
                    this.instance = new Instance();
                }
            }
            catch
            {
                this.instance = new Instance();
            }
        }

        /// <summary>
        /// On Change of the Selected Process, get the process parameters
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void combox_Process_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IgnoreSelectionChanged)
            {
                return;
            }

            // Every selection is written to ProcessName; only a real name goes on to load
            // parameters.
            this.selectedProcess = (string)processComboBox.SelectedItem;

            if (Helper.ToLowerAndRemoveSpaces(this.selectedProcess) == Helper.ToLowerAndRemoveSpaces(Utils.GetDefault())
                || Helper.ToLowerAndRemoveSpaces(this.selectedProcess) == Helper.ToLowerAndRemoveSpaces(Utils.GetNew()))
            {
                tm1action.Value.TiAction.ProcessName = Utils.GetEmpty();
                return;
            }

            tm1action.Value.TiAction.ProcessName = this.selectedProcess;

            if (string.IsNullOrEmpty(this.selectedProcess))
            {
                return;
            }

            try
            {
                // Awaiting here returns control to the UI, and the parameter rows are replaced
                // only after the server answers.
                string requestedProcess = this.selectedProcess;
                TIProcess tiProcess = await instance.GetProcess(requestedProcess);
                if (requestedProcess != this.selectedProcess)
                {
                    return;
                }

                this.Parameters.Clear();
                foreach (Parameter prameter in tiProcess.Parameters)
                {
                    // Server defaults replace any values typed earlier for this process.
                    this.Parameters.Add(new TIParameter() { Name = prameter.Name, Prompt = prameter.Prompt, Type = prameter.Type, Value = prameter.Value.ToString() });
                }

                parameterListView.Items.Refresh();
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, "Error retrieving process {0}", this.selectedProcess);
            }
        }

        /// <summary>
        /// Load all the Processes when the list opens
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void combox_Process_DropDownOpened(object sender, EventArgs e)
        {
            // Three guards run in turn: a server must be chosen, must still exist in
            // Instances.Current, and must be logged in. A failed login also calls
            // FunctionHelper.ErrorConnect before returning.
            if (string.IsNullOrEmpty(this.instance.Name))
            {
                MessageBox.Show(Properties.Resources.ErrorChooseServer, Utils.GetError(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            if (!Instances.Current.ContainsKey(this.instance.Name))
            {
                MessageBox.Show(Properties.Resources.ErrorInvalidServerName + " '" + this.instance.Name + "'", Utils.GetError(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            if (!this.instance.IsLoggedIn)
            {
                MessageBox.Show(Properties.Resources.ErrorFailedLogginNoDetails + " - " + this.instance.Name, Utils.GetError(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                FunctionHelper.ErrorConnect(this.instance.Name);
                return;
            }
            try
            {
                var processes = await this.instance.GetProcesses();

                // The list is rebuilt on every open, so the placeholder always stays first,
                // followed by the server's processes in the order returned.
                this.sheets.Clear();
                this.sheets.Add(Utils.GetDefault());

                foreach (TIProcess process in processes)
                {
                    this.sheets.Add(process.Name);
                }

                processComboBox.Items.Refresh();
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, "Error retrieving all the processes from the instance '{0}'", this.instance.Name);
            }
        }

        /// <summary>
        /// Buitton Delete  Navigation Mapping
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cmd_DeleteMapping_Click(object sender, RoutedEventArgs e)
        {
            // SelectedIndex is -1 when no row is selected, and that case is ignored.
            int index = mappingListView.SelectedIndex;
            if (index == -1)
            {
                return;
            }
            NaviagtionMappings.RemoveAt(index);
            mappingListView.Items.Refresh();
        }

        /// <summary>
        /// Buitton Add Navigation Mapping
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cmd_AddMapping_Click(object sender, RoutedEventArgs e)
        {
            // A new row takes the NavigationMapping defaults and can be saved as is.
            NaviagtionMappings.Add(new NavigationMapping());
            mappingListView.Items.Refresh();
        }

        /// <summary>
        /// Combobox Action Type - Enable/Disable Tab or not
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void combobox_ActionType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IgnoreSelectionChanged)
            {
                return;
            }

            ComboBox selectedCombobox = (ComboBox)sender;
            // Indexes follow the ComboBoxItem order: 0 Recalculate, 1 Run Process, 2 Navigate, 3
            // both. Only one of the three flags, or both action flags together, ends up set.
            if (selectedCombobox.SelectedIndex == 0)
            {
                tm1action.Value.DoRunTI = false;
                tm1action.Value.DoReCalcOnly = true;
                tm1action.Value.DoNavigate = false;
                navigateTab.IsEnabled = false;
                runTiTab.IsEnabled = false;
                actionTabControl.SelectedIndex = 0;
            }
            else if (selectedCombobox.SelectedIndex == 1)
            {                
                tm1action.Value.DoRunTI = true;
                tm1action.Value.DoReCalcOnly = false;
                tm1action.Value.DoNavigate = false;
                navigateTab.IsEnabled = false;
                runTiTab.IsEnabled = true;
                actionTabControl.SelectedIndex = 1;
            }
            else if (selectedCombobox.SelectedIndex == 2)
            {
                tm1action.Value.DoRunTI = false;
                tm1action.Value.DoReCalcOnly = false;
                tm1action.Value.DoNavigate = true;
                navigateTab.IsEnabled = true;
                runTiTab.IsEnabled = false;
                actionTabControl.SelectedIndex = 2;
            }
            else if (selectedCombobox.SelectedIndex == 3)
            {
                // Unlike the other modes, this branch leaves the selected tab as it is.
                tm1action.Value.DoRunTI = true;
                tm1action.Value.DoReCalcOnly = false;
                tm1action.Value.DoNavigate = true;
                navigateTab.IsEnabled = true;
                runTiTab.IsEnabled = true;
            }
        }

        /// <summary>
        /// Button to get Process Info from a Excel Ref
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cmd_SelectServerFromRef_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The text in the cell picker is resolved as a server name or Excel reference.
                // ServerName on the action is not changed here, only the instance used for
                // lookups.
                LoadProcessInfoFromModel(processCellPick.Value);

                this.sheets.Clear();
                this.sheets.Add(Utils.GetDefault());
                processComboBox.Items.Refresh();

                this.Parameters.Clear();
                parameterListView.Items.Refresh();
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings and the user is pointed to the add-in log.
                AddIn.Warn(ex, Utils.GetWarningForSelectedServer(),  processCellPick.Value);
                MessageBox.Show(Utils.GetWarningCheckAddinLog(), Utils.GetError(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Evaluates the given text with Helper.EvaluateExcelReference and then picks the matching
        /// instance. An unknown or failing name yields a fresh Instance rather than keeping the
        /// previous one.
        /// </summary>
        private void LoadProcessInfoFromModel(string servername)
        {
            var b = servername;

            b = Helper.EvaluateExcelReference(b);

            try
            {
                if (Instances.Current.ContainsKey(b))
                {
                    this.instance = Instances.Current[b];
                }
                else
                {
                    this.instance = new Instance();
                }
            }
            catch
            {
                this.instance = new Instance();
            }
        }

        /// <summary>
        /// On Change of the Selected Worksheet, update the Excel Worksheet
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void combobox_WorksheetName_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IgnoreSelectionChanged)
            {
                return;
            }

            // Only runs after setup; the typed text is handled by the LostFocus handler below.
            tm1action.Value.NavigationAction.TargetWorksheetName = worksheetComboBox.SelectedItem as string ?? worksheetComboBox.Text;
        }

        /// <summary>
        /// On Lost Focus on the combobox, update the Excel Worksheet
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void combobox_WorksheetName_Do_LostFocus(object sender, RoutedEventArgs e)
        {
            // The combo box is editable, and a typed name that matches no item raises no
            // SelectionChanged, so losing focus copies whatever text is there.
            tm1action.Value.NavigationAction.TargetWorksheetName = worksheetComboBox.Text;
        }

        /// <summary>
        /// Lets the user pick a stored application, then downloads that workbook and lists its
        /// sheets in the worksheet combo box. It uses the same three server guards as the process
        /// drop-down.
        /// </summary>
        private async void cmd_SelectSheet_Click(object sender, RoutedEventArgs e)
        {
            var content = new Content();
            if (string.IsNullOrEmpty(instance.Name))
            {
                MessageBox.Show(Properties.Resources.ErrorChooseServer, Utils.GetError(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            if (!Instances.Current.ContainsKey(instance.Name))
            {
                MessageBox.Show(Properties.Resources.ErrorInvalidServerName + " '" + instance.Name + "'", Utils.GetError(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            if (!instance.IsLoggedIn)
            {
                MessageBox.Show(Properties.Resources.ErrorFailedLogginNoDetails + " - " + instance.Name, Utils.GetError(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                FunctionHelper.ErrorConnect(instance.Name);
                return;
            }
            try
            {
                    content = await instance.GetApplications();
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, "Retrieving TM1 Applications for: '{0}'", instance.Name);
            }
            
            // Returns early if no application content came back, before the browser dialog is
            // shown.
            if (content == null) return;
            ApplicationBrowser appBrowser = new ApplicationBrowser(content);
            var res = appBrowser.ShowDialog();
            // Only an accepted browser dialog changes the workbook; cancelling keeps the current
            // sheet list and path.
            if (res.GetValueOrDefault())
            {
                this.excelSheetsInWorkbook.Clear();
                worksheetComboBox.Items.Refresh();

                tm1action.Value.NavigationAction.TargetWorkbookName = appBrowser.applicationPath;
                workbookPathCellPick.Value = appBrowser.applicationPath;
                var folder = Properties.Resources.BucketFilesFolderName;
                var applicationPath = tm1action.Value.NavigationAction.TargetWorkbookName;
                // The chosen path is split on Utils.GetPathSeperator(), and its last segment is
                // swapped for instance.ApplicationDocumentId of that segment. Each segment is then
                // quoted after the resource folder, e.g. segments A and B give
                // 'folder'/'A'/'id-of-B'.
                var path = applicationPath.Split(new string[] { Utils.GetPathSeperator() }, StringSplitOptions.None);

                path[path.Length - 1] = instance.ApplicationDocumentId(path.Last());

                StringBuilder route = new StringBuilder();
                route.AppendFormat("'{0}'", folder);
                foreach (string r in path)
                {
                    route.AppendFormat("/'{0}'", r);
                }
                if (route.ToString().EndsWith("/"))
                {
                    route.Remove(route.Length - 1, 1);
                }
                byte[] excelArray = null;
                try
                {
                    // A download failure is logged, and the read below then fails as well and logs
                    // its own error.
                    excelArray = instance.DownloadApplicationBytes(route.ToString());
                }
                catch (Exception ex)
                {
                    AddIn.Error(ex, "Error downloading the excel workbook {0}", applicationPath);
                }
                try
                {
                    using (var stream = new MemoryStream(excelArray))
                    using (var reader = ExcelReaderFactory.CreateReader(stream))
                    {
                        // AsDataSet yields one DataTable per worksheet, and each TableName is
                        // taken as a sheet name in workbook order.
                        DataSet result = reader.AsDataSet();
                        foreach (DataTable sheet in result.Tables)
                        {
                            excelSheetsInWorkbook.Add(sheet.TableName);
                        }
                    }
                    worksheetComboBox.Items.Refresh();
                }
                catch (Exception ex)
                {
                    AddIn.Error(ex, "Error reading sheets from '{0}'", applicationPath);
                }
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Wired from the XAML Loaded attribute; ButtonsUI_Loaded is a second handler attached
            // in the constructor.
            Helper.EnableSoftwareRendering(this);
        }

        private void ButtonsUI_Loaded(object sender, RoutedEventArgs e)
        {
            // Moves keyboard focus to the next focusable element once the window is shown.
            this.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }
    }
}
