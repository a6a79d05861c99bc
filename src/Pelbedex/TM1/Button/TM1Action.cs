/*
 * An action button's settings, stored as JSON in a worksheet custom property: the button's id (Key)
 * and what pressing it does (Value): run a TI process, navigate to a sheet or only recalculate, and
 * how the button looks.
 */
using System.Collections.Generic;

namespace Pelbedex.TM1.Button
{
    public class TM1Action
    {
        public TM1Action(string key)
        {
            Key = key;
        }

        public string Key { get; set; }

        public TM1ActionValue Value { get; set; } = new TM1ActionValue();
    }

    public class TM1ActionValue
    {
        public string ID { get; set; }
        public string Version { get; set; }
        public bool AutoRecalc { get; set; }
        public int PreRecalc { get; set; }
        public bool DoRunTI { get; set; }
        public bool DoNavigate { get; set; }
        public bool DoReCalcOnly { get; set; }
        public TiAction TiAction { get; set; } = new TiAction();
        public NavigationAction NavigationAction { get; set; } = new NavigationAction();
        public ButtonAppearance Appearance { get; set; } = new ButtonAppearance();
    }

    public class TiAction
    {
        public string ServerName { get; set; }
        public bool UserReferenceForServerName { get; set; }
        public string ProcessName { get; set; }
        public List<List<string>> ParameterLiterals { get; set; } = new List<List<string>>();
        public bool UseFormula { get; set; }
        public string ProcessNameFormula { get; set; }
        public string ProcessParamFormula { get; set; }
        public int ProcessRecalc { get; set; }
        public bool ShowConfirmMessage { get; set; }
        public string ConfirmMessage { get; set; }
        public bool ShowSuccessMessage { get; set; }
        public string SuccessMessage { get; set; }
        public bool ShowFailureMessage { get; set; }
        public string FailureMessage { get; set; }
    }

    public class NavigationAction
    {
        public string TargetWorkbookName { get; set; }
        public string TargetWorksheetName { get; set; }
        public List<List<string>> MappingLiterals { get; set; } = new List<List<string>>();
        public bool IsMappingFormula { get; set; }
        public bool AutoTitles { get; set; }
        public bool ReplaceWindow { get; set; }
        public bool UseApporg { get; set; }
        public int WorksheetRecalc { get; set; }
    }

    public class ButtonAppearance
    {
        public string Caption { get; set; }
        public long BackColor { get; set; }
        public long ForeColor { get; set; }
        public bool DisplayHyperlink { get; set; }
        public bool UseImage { get; set; }
        public string ImageName { get; set; }
        public bool ResizeButtonToCaption { get; set; }
    }
}
