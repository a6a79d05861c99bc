/*
 * Edits a TM1 button action in a WPF dialog. The constructor keeps the passed action in TM1Action,
 * stores the result of Helper.DeepCopy in tm1ActionOriginal, fills the combo boxes and list views
 * from that copy and binds the DataContext to its Value. Selection handlers then write changes
 * straight into the copy, and the IsEvent flag keeps some of them quiet while the constructor sets
 * initial selections. Confirm rebuilds the parameter and mapping literal lists from the list
 * views, points TM1Action at the copy and sets DialogResult true. The current server choice sets
 * the Instance used to fetch processes, process parameters and application sheet names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Pelbedex.TM1.API;
using Pelbedex.TM1.UI;
using ExcelDataReader;
using ExcelDna.Integration;
using Messages = Localization.Messages;

namespace Pelbedex.TM1.Button
{
    public partial class ButtonUI : Window
    {
        /// <summary>
        /// Backs serverComboBox: every key of Instances.Current, plus the saved server name when it
        /// is not among them.
        /// </summary>
        private List<string> serverName = new List<string>();
        /// <summary>
        /// Backs processComboBox; each refill in this class clears it and puts the Formula entry
        /// first, followed by literal process names.
        /// </summary>
        private List<string> processName = new List<string>();
        /// <summary>
        /// Rows shown in parameterListView; Confirm reads the rows back through the list view's
        /// Items, not from this field.
        /// </summary>
        private List<TIParameter> processParams = new List<TIParameter>();
        private List<NavigationMapping> navigationMapping = new List<NavigationMapping>();
        
        /// <summary>
        /// Working copy that every handler edits; the object passed to the constructor stays
        /// untouched unless Confirm reassigns TM1Action to this copy.
        /// </summary>
        private TM1Action tm1ActionOriginal;
        public TM1Action TM1Action { get; set; }
        
        /// <summary>
        /// Text of the current process selection; a value matching Formula or None (case and spaces
        /// ignored) means no literal process is used.
        /// </summary>
        private string processActionCache;
        /// <summary>
        /// True only while the constructor runs, so RefreshTIProcess, TabChanged and
        /// WorksheetName_SelectionChanged ignore the selections it makes; other handlers don't
        /// check it.
        /// </summary>
        private bool IsEvent { get; set; } = true;
        private List<string> workSheetNameCache = new List<string>();
        /// <summary>
        /// Connection used by the fetch methods; it is replaced with a new Instance whenever a
        /// server name is not found in Instances.Current or the lookup throws.
        /// </summary>
        private Instance instance = new Instance();
        private string source = "";

        public class TIParameter
        {
            public string Name { get; set; }
            public string Prompt { get; set; }
            public string Type { get; set; }
            public string Value { get; set; }
            /// <summary>
            /// Display text for a parameter row: the prompt if it isn't empty, otherwise the name,
            /// then the type in brackets, e.g. empty Prompt, Name "pYear", Type "Numeric" gives
            /// "pYear [Numeric]".
            /// </summary>
            public string NameType
            {
                get
                {
                    string value = "";
                    if (!String.IsNullOrEmpty(this.Prompt))
                    {
                        value = this.Prompt;
                    }
                    else
                    {
                        value = this.Name;
                    }
                    return value + " [" + this.Type + "]";
                }
            }
        }

        /// <summary>
        /// One navigation mapping row, stored in the action as a list whose first six positions are
        /// SourceType, SourceObject, TargetType, TargetObject, Set and Alias in that order.
        /// </summary>
        public class NavigationMapping
        {
            public string SourceType { get; set; } = DimType.SubSet.ToString();
            public string SourceObject { get; set; } = "";
            public string TargetType { get; set; } = DimType.SubSet.ToString();
            public string TargetObject { get; set; } = "";
            public string Set { get; set; } = "";
            public string Alias { get; set; } = "";

        }

        public ButtonUI(TM1Action tm1action)
        {
            this.TM1Action = tm1action;
            this.tm1ActionOriginal = Helper.DeepCopy(tm1action);
            
            //Initialise Component
            InitializeComponent();
            this.Loaded += Window_Loaded;
            // Both tabs start disabled; the action-type branch below enables the ones that apply.
            navigateTab.IsEnabled = false;
            runTiTab.IsEnabled = false;

            // TM1 Instances
            foreach (var item in Instances.Current)
            {
                this.serverName.Add(item.Key);
            }

            // The saved server is added even when it has no live instance, so the combo can still
            // show what the action refers to.
            if(!string.IsNullOrEmpty(tm1ActionOriginal.Value.TiAction.ServerName))
            {
                if(!this.serverName.Contains(tm1ActionOriginal.Value.TiAction.ServerName))
                {
                    this.serverName.Add(tm1ActionOriginal.Value.TiAction.ServerName);
                }
            }

            this.serverComboBox.ItemsSource = this.serverName;

            // Select the saved server if present, otherwise fall back to the first listed
            // instance.
            if (this.serverName.Contains(tm1ActionOriginal.Value.TiAction.ServerName))
            {
                this.serverComboBox.Text = tm1ActionOriginal.Value.TiAction.ServerName;
            }
            else if (this.serverName.Count > 0)
            {                
                this.serverComboBox.Text = this.serverName.First();
            }
            
            //TM1 Worksheet Name
            if (!string.IsNullOrEmpty(tm1ActionOriginal.Value.NavigationAction.TargetWorksheetName))
            {
                this.workSheetNameCache.Add(tm1ActionOriginal.Value.NavigationAction.TargetWorksheetName);
            }

            worksheetComboBox.ItemsSource = this.workSheetNameCache;

            if (!string.IsNullOrEmpty(tm1ActionOriginal.Value.NavigationAction.TargetWorksheetName))
            {
                worksheetComboBox.Text = tm1ActionOriginal.Value.NavigationAction.TargetWorksheetName;
            }

            //Set value based on action 
            this.DataContext = tm1ActionOriginal.Value;

            // Flags map to action-type indexes as in TabChanged: 1 run TI only, 2 navigate only, 0
            // recalc only, 3 both. Recalc is tested before both, so DoReCalcOnly with both other
            // flags set chooses 0, and if no flag is set nothing here runs.
            if (tm1ActionOriginal.Value.DoRunTI & !tm1ActionOriginal.Value.DoNavigate)
            {
                actionTypeComboBox.SelectedIndex = 1;
                navigateTab.IsEnabled = false;
                runTiTab.IsEnabled = true;
                actionTabs.SelectedIndex = 1;
            }
            else if (tm1ActionOriginal.Value.DoNavigate & !tm1ActionOriginal.Value.DoRunTI)
            {
                actionTypeComboBox.SelectedIndex = 2;
                navigateTab.IsEnabled = true;
                runTiTab.IsEnabled = false;
                actionTabs.SelectedIndex = 2;
            }
            else if (tm1ActionOriginal.Value.DoReCalcOnly)
            {
                actionTypeComboBox.SelectedIndex = 0;
                navigateTab.IsEnabled = false;
                runTiTab.IsEnabled = false;
                actionTabs.SelectedIndex = 0;
            }
            else if (tm1ActionOriginal.Value.DoNavigate & tm1ActionOriginal.Value.DoRunTI)
            {
                actionTypeComboBox.SelectedIndex = 3;
                navigateTab.IsEnabled = true;
                runTiTab.IsEnabled = true;
                actionTabs.SelectedIndex = 0;
            }

            //Process Name
            SetValuesForTM1ServerNameChange(tm1ActionOriginal.Value.TiAction.ServerName);

            // The process list starts with Formula plus the saved process only; the server's full
            // list is loaded by FetchTIProcess.
            processName.Clear();
            processName.Add(EvaluationType.Formula.ToString());

            if (!string.IsNullOrEmpty(tm1ActionOriginal.Value.TiAction.ProcessName))
            {
                this.processName.Add(tm1ActionOriginal.Value.TiAction.ProcessName);
                this.processActionCache = tm1ActionOriginal.Value.TiAction.ProcessName;

                if (tm1ActionOriginal.Value.TiAction.ParameterLiterals.Count > 0)
                {
                    foreach (List<String> titItem in tm1ActionOriginal.Value.TiAction.ParameterLiterals)
                    {
                        // Reads positions 0, 2 and 3 as name, type and value, matching the layout
                        // Confirm writes, where position 1 is null and 4 repeats the value.
                        this.processParams.Add(new TIParameter() { Name = titItem[0], Type = titItem[2], Value = titItem[3] });
                    }
                }
            }
            else
            {
                // With no saved process the Formula entry is selected.
                this.processActionCache = EvaluationType.Formula.ToString();
            }

            //Navigation Mapping
            if (tm1ActionOriginal.Value.NavigationAction.MappingLiterals.Count > 0)
            {
                foreach (List<String> maitem in tm1ActionOriginal.Value.NavigationAction.MappingLiterals)
                {
                    // Each mapping literal must hold at least six elements, or indexing throws
                    // here.
                    this.navigationMapping.Add(new NavigationMapping() { SourceType = maitem[0], SourceObject = maitem[1], TargetType = maitem[2], TargetObject = maitem[3], Set = maitem[4], Alias = maitem[5] });
                }
            }

            //Data Binding
            processComboBox.ItemsSource = this.processName;
            // IsEvent is still true, so this selection doesn't make RefreshTIProcess fetch
            // parameters, and the saved parameters shown above stay.
            processComboBox.SelectedValue = this.processActionCache;
            parameterListView.ItemsSource = this.processParams;
            mappingListView.ItemsSource = this.navigationMapping;

            this.source = tm1ActionOriginal.Value.NavigationAction.TargetWorkbookName;

            this.IsEvent = false;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // TM1Action keeps referring to the action originally passed in.
            this.DialogResult = false;
            this.Close();
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            // A Formula or None selection drops the literal process and its parameters and sets
            // UseFormula, keeping the formula fields; a literal process clears both formulas
            // instead.
            if (Helper.ToLowerAndRemoveSpaces(processActionCache) == Helper.ToLowerAndRemoveSpaces(EvaluationType.Formula.ToString()) || Helper.ToLowerAndRemoveSpaces(processActionCache) == Helper.ToLowerAndRemoveSpaces(EvaluationType.None.ToString()))
            {
                this.tm1ActionOriginal.Value.TiAction.ParameterLiterals = new List<List<string>>();
                
                this.tm1ActionOriginal.Value.TiAction.ProcessName = "";
                this.tm1ActionOriginal.Value.TiAction.UseFormula = true;
            }
            else
            {
                this.tm1ActionOriginal.Value.TiAction.ProcessNameFormula = "";
                this.tm1ActionOriginal.Value.TiAction.ProcessParamFormula = "";

                this.tm1ActionOriginal.Value.TiAction.ParameterLiterals = new List<List<string>>();
                this.tm1ActionOriginal.Value.TiAction.UseFormula = false;
                foreach (TIParameter item in this.parameterListView.Items)
                {
                    // Five-element layout read back by the constructor: name, null, type, value,
                    // value.
                    this.tm1ActionOriginal.Value.TiAction.ParameterLiterals.Add(new List<string> { item.Name, null, item.Type, item.Value, item.Value });
                }
            }
            // Mappings are rebuilt from the list view each time, with a seventh null element
            // appended to each row.
            this.tm1ActionOriginal.Value.NavigationAction.MappingLiterals.Clear();
            foreach (NavigationMapping item in this.mappingListView.Items)
            {
                this.tm1ActionOriginal.Value.NavigationAction.MappingLiterals.Add(new List<string> { item.SourceType, item.SourceObject, item.TargetType, item.TargetObject, item.Set, item.Alias, null });
            }            
            // The caller sees the edits only through this reassignment.
            this.TM1Action = this.tm1ActionOriginal;
            this.DialogResult = true;

            this.Close();
        }
        
        /// <summary>
        /// A new server invalidates the fetched process list and parameters, so both are reset to
        /// the Formula entry and empty before the instance is looked up.
        /// </summary>
        private void ServerName_cb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.processName.Clear();
            this.processName.Add(EvaluationType.Formula.ToString());
            this.processComboBox.Items.Refresh();

            this.processParams.Clear();
            this.parameterListView.Items.Refresh();

            this.tm1ActionOriginal.Value.TiAction.ServerName = (string)serverComboBox.SelectedItem;

            try
            {
                // Any exception from the lookup falls through to the catch, which also leaves a
                // new Instance.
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
        /// Loads the selected process's parameters from the server; the saved ProcessName follows
        /// the combo even when the fetch fails.
        /// </summary>
        private async void RefreshTIProcess(object sender, SelectionChangedEventArgs e)
        {
            if (this.IsEvent)
                return;

            this.processActionCache = (string)this.processComboBox.SelectedItem;

            if (Helper.ToLowerAndRemoveSpaces(this.processActionCache) == Helper.ToLowerAndRemoveSpaces(EvaluationType.Formula.ToString()) || Helper.ToLowerAndRemoveSpaces(this.processActionCache) == Helper.ToLowerAndRemoveSpaces(EvaluationType.None.ToString()))
            {
                this.tm1ActionOriginal.Value.TiAction.ProcessName = "";
                return;
            }

            this.tm1ActionOriginal.Value.TiAction.ProcessName = this.processActionCache;
            // An empty selection stops before any server call.
            if (string.IsNullOrEmpty(this.processActionCache)) return;

            try
            {
                //Get the actual TI
                string requestedProcess = this.processActionCache;
                var t = await this.instance.GetProcess(requestedProcess);
                // Drops a stale result: if the user picked B while A was being fetched, A's
                // completion sees the cache holding B and returns without touching the parameters.
                if (requestedProcess != this.processActionCache)
                {
                    return;
                }
                //Update Params based on actual TI
                this.processParams.Clear();
                foreach (var item in t.Parameters)
                {
                    this.processParams.Add(new TIParameter() { Name = item.Name, Prompt = item.Prompt, Type = item.Type, Value = item.Value.ToString() });                    
                }

                this.parameterListView.Items.Refresh();
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, "Source: Local | Procedure: RefreshTIProcess_processName_SelectionChanged | Description: error refreshing TI Params.", this.processActionCache);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Moves keyboard focus to the next focusable element once the window has loaded.
            this.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }

        /// <summary>
        /// Returns null after showing a warning when there is no instance name, the instance is
        /// unknown or it isn't logged in, so RefreshSheetName stops. If GetApplications throws, the
        /// initial empty Content is returned instead of null.
        /// </summary>
        private async Task<Content> FetchTIApplications_cb()
        {
            Content contents = new Content();

            if (string.IsNullOrEmpty(this.instance.Name))
            {
                contents = null;

                MessageBox.Show(Messages.ErrorNoConnection, Messages.ButtonMessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Warning);
                return contents;
            }
            if (!Instances.Current.ContainsKey(instance.Name))
            {
                contents = null;

                MessageBox.Show(string.Format(Messages.ButtonTM1InstanceDoesnotExist, instance.Name), Messages.ButtonMessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Warning);
                return contents;
            }

            if (this.instance.IsLoggedIn)
            {
                try
                {
                    contents = await instance.GetApplications();
                }
                catch (Exception ex)
                {
                    AddIn.Error(ex, "Source: Local | Procedure: RefreshTIProcess_processName_SelectionChanged | Description: Error Refreshing Process list.");
                }
            }
            else
            {
                contents = null;

                MessageBox.Show(string.Format(Messages.ButtonLoginRefreshing, instance.Name), Messages.ButtonMessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Warning);
                // After the warning, FunctionHelper.ErrorConnect is called with the instance name.
                FunctionHelper.ErrorConnect(instance.Name);
            }

            return contents;
        }

        /// <summary>
        /// Replaces the process list with Formula plus every process name from the server, behind
        /// the same three guards as FetchTIApplications_cb.
        /// </summary>
        private async void FetchTIProcess(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(this.instance.Name))
            {
                MessageBox.Show(Messages.ErrorNoConnection, Messages.ButtonMessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!Instances.Current.ContainsKey(instance.Name))
            {
                MessageBox.Show(string.Format(Messages.ButtonTM1InstanceDoesnotExist, instance.Name), Messages.ButtonMessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (this.instance.IsLoggedIn)
            {
                try
                {
                    var tm1ProcessList = await instance.GetProcesses();
                    // Clearing happens after the await, so if GetProcesses throws the previous
                    // list stays.
                    this.processName.Clear();
                    this.processName.Add(EvaluationType.Formula.ToString());

                    foreach (var item in tm1ProcessList)
                    {
                        this.processName.Add(item.Name);
                    }
                    this.processComboBox.Items.Refresh();
                }
                catch (Exception ex)
                {
                    AddIn.Error(ex, "Source: Local | Procedure: FetchTIProcess | Description: Error Refreshing Process list.", instance.Name);
                }
            }
            else
            {
                MessageBox.Show(string.Format(Messages.ButtonLoginRefreshing, instance.Name), Messages.ButtonMessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Warning);
                FunctionHelper.ErrorConnect(instance.Name);
            }
        }

        private void btn_NavMapDelete_Click(object sender, RoutedEventArgs e)
        {
            int index = mappingListView.SelectedIndex;
            // -1 means no row is selected.
            if (index == -1) return;

            this.navigationMapping.RemoveAt(index);
            this.mappingListView.Items.Refresh();
        }

        private void btn_NavMapAdd_Click(object sender, RoutedEventArgs e)
        {
            // New rows take the NavigationMapping defaults: SubSet types and empty objects, set
            // and alias.
            this.navigationMapping.Add(new NavigationMapping());
            this.mappingListView.Items.Refresh();
        }

        /// <summary>
        /// Sender is the action-type combo. Each index sets all three flags so exactly one
        /// combination holds, and index 3 enables both tabs without changing the selected tab.
        /// </summary>
        private void TabChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.IsEvent) return;

            ComboBox selectedTab = (ComboBox)sender;

            if (selectedTab.SelectedIndex == 0)
            {
                tm1ActionOriginal.Value.DoRunTI = false;
                tm1ActionOriginal.Value.DoReCalcOnly = true;
                tm1ActionOriginal.Value.DoNavigate = false;

                navigateTab.IsEnabled = false;
                runTiTab.IsEnabled = false;
                actionTabs.SelectedIndex = 0;
            }
            else if (selectedTab.SelectedIndex == 1)
            {
                tm1ActionOriginal.Value.DoRunTI = true;
                tm1ActionOriginal.Value.DoReCalcOnly = false;
                tm1ActionOriginal.Value.DoNavigate = false;

                navigateTab.IsEnabled = false;
                runTiTab.IsEnabled = true;
                actionTabs.SelectedIndex = 1;
            }
            else if (selectedTab.SelectedIndex == 2)
            {
                tm1ActionOriginal.Value.DoRunTI = false;
                tm1ActionOriginal.Value.DoReCalcOnly = false;
                tm1ActionOriginal.Value.DoNavigate = true;

                navigateTab.IsEnabled = true;
                runTiTab.IsEnabled = false;
                actionTabs.SelectedIndex = 2;
            }
            else if (selectedTab.SelectedIndex == 3)
            {
                tm1ActionOriginal.Value.DoRunTI = true;
                tm1ActionOriginal.Value.DoReCalcOnly = false;
                tm1ActionOriginal.Value.DoNavigate = true;

                navigateTab.IsEnabled = true;
                runTiTab.IsEnabled = true;
            }
        }

        /// <summary>
        /// Resolves the server from the hint cell's value and resets the process list and
        /// parameters; unlike ServerName_cb_SelectionChanged it doesn't write TiAction.ServerName.
        /// </summary>
        private void Button_Click_Connect(object sender, RoutedEventArgs e)
        {
            try
            {
                SetValuesForTM1ServerNameChange(serverCellHint.Value);

                this.processName.Clear();
                this.processName.Add(EvaluationType.Formula.ToString());
                this.processComboBox.Items.Refresh();

                this.processParams.Clear();
                this.parameterListView.Items.Refresh();
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, "Connect Source | Procedure: Button_Click_Connect");
                MessageBox.Show(Messages.ButtonErrorConnectSource, Messages.ButtonMessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Shared by the constructor and Connect: the name is evaluated with
        /// Helper.EvaluateExcelReference, then looked up in Instances.Current, falling back to a
        /// new Instance if it is not found or the lookup throws.
        /// </summary>
        private void SetValuesForTM1ServerNameChange(string TM1ServerName)
        {
            string serverName = TM1ServerName;
            serverName = Helper.EvaluateExcelReference(serverName);

            try
            {
                if (Instances.Current.ContainsKey(serverName))
                {
                    this.instance = Instances.Current[serverName];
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

        private void WorksheetName_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!this.IsEvent)
            {
                // Uses the picked item, or the typed text when no item is picked.
                tm1ActionOriginal.Value.NavigationAction.TargetWorksheetName = worksheetComboBox.SelectedItem as string ?? worksheetComboBox.Text;
            }            
        }

        private void WorksheetName_LostFocus(object sender, RoutedEventArgs e)
        {
            // Writes the typed text on every focus loss, including typed names not in the list.
            tm1ActionOriginal.Value.NavigationAction.TargetWorksheetName = worksheetComboBox.Text;
        }

        /// <summary>
        /// Lets the user browse the server's applications, stores the chosen path as the target
        /// workbook, then downloads that workbook and lists its sheet names.
        /// </summary>
        private async void RefreshSheetName(object sender, RoutedEventArgs e)
        {
            Content applications = await FetchTIApplications_cb();
            if (applications == null) return;

            ApplicationBrowser appBrowser = new ApplicationBrowser(applications);
            if (appBrowser.ShowDialog() == true)
            {
                // The sheet list is emptied before downloading, so a failed download leaves it
                // empty.
                this.workSheetNameCache.Clear();
                this.worksheetComboBox.Items.Refresh();

                this.tm1ActionOriginal.Value.NavigationAction.TargetWorkbookName = appBrowser.applicationPath;
                this.workbookPathHint.Value = appBrowser.applicationPath;

                //Navigation Sheetname Combobox
                string fileName = Messages.TMtoRunPath;

                string s = this.tm1ActionOriginal.Value.NavigationAction.TargetWorkbookName;
                // Path example: "Finance\Reports\Budget" splits into three parts, the last
                // becoming "Budgets", giving the Messages.TMtoRunPath prefix then
                // "/Finance/Reports/Budgets/", and the trailing slash is removed below.
                string[] folderStructure = s.Split(new string[] { "\\" }, StringSplitOptions.None);
                folderStructure[folderStructure.Length - 1] = folderStructure.Last() + "s";

                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("{0}/", fileName);
                foreach (string item in folderStructure)
                {
                    sb.AppendFormat("{0}/", item);
                }

                //Test if the url ends with "/" if so remove
                if (sb.ToString().EndsWith("/"))
                    sb.Remove(sb.Length - 1, 1);

                // If the download throws, dataCube stays null and the MemoryStream constructor
                // throws ArgumentNullException, which the second catch logs as well.
                Byte[] dataCube = null;
                try
                {
                    //Get response bytes
                    dataCube = instance.DownloadApplicationBytes(sb.ToString());
                }
                catch (Exception ex)
                {
                    AddIn.Error(ex, "Source: Local | Procedure: RefreshSheetName", s);
                }

                try
                {
                    //Import Excel File
                    var stream = new MemoryStream(dataCube);
                    // ExcelDataReader's AsDataSet yields one DataTable per worksheet, with the
                    // sheet name as TableName.
                    var reader = ExcelReaderFactory.CreateReader(stream);
                    DataSet dataSetCube = reader.AsDataSet();
                    //Add Worksheets to list
                    foreach (System.Data.DataTable item in dataSetCube.Tables)
                    {
                        this.workSheetNameCache.Add(item.TableName);
                    }
                    this.worksheetComboBox.Items.Refresh();
                }
                catch (Exception ex1)
                {
                    AddIn.Error(ex1, "Source: Local | Procedure: RefreshSheetName", s);
                }
            }
        }
        
        private void Window_ContentRendered(object sender, RoutedEventArgs e)
        {
            // Passes this window to Helper.EnableSoftwareRendering once its content has rendered.
            Helper.EnableSoftwareRendering(this);
        }
    }
}
