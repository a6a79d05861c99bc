/*
 * Holds the data for auditing one spreadsheet cell: one plain object for the cell itself, and one
 * row object for each dimension member that the cell references. The cell object has no behaviour;
 * whoever builds it fills it in through its setters. The member row raises change notifications
 * for WPF bindings, but only from the setters that call Notify. It also derives its status symbol
 * and invalid flag from a single status field. AddWarning is the one method that combines state:
 * it appends to the warning text and raises the status without ever lowering it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Pelbedex.TM1.UI;
using static Pelbedex.TM1.DB.CellAuditQuery;
using NLog;
using NLog.Targets;
using System.ComponentModel;

namespace Pelbedex.TM1.UI
{
    /// <summary>
    /// A plain property bag with no change notification, so a view bound to it reads each value
    /// once and does not see later edits.
    /// </summary>
    public class CellAuditCellContext
    {
        private string _address;
        private string _formula;
        /// <summary>
        /// Both lists start empty, so callers can Add to them without a null check; the setters can
        /// still replace them with null.
        /// </summary>
        private List<string> _parameters = new List<string>();
        private List<string> _parametersEvaluated = new List<string>();
        private int _row;
        private int _column;
        private string _value;
        private string _workbook;
        private string _sheet;
        private string _activeWorkbook;
        private bool _dbExists;
        /// <summary>
        /// Unlike the lists, this dictionary starts null, so code must check it before doing a
        /// lookup.
        /// </summary>
        private Dictionary<string, DefineCalcAudit> _defineCalcSources;
        private bool _isFragment;

        public string Address { get => _address; set => _address = value; }
        public string Formula { get => _formula; set => _formula = value; }
        public List<string> Parameters { get => _parameters; set => _parameters = value; }
        public List<string> ParametersEvaluated { get => _parametersEvaluated; set => _parametersEvaluated = value; }
        public int Row { get => _row; set => _row = value; }
        public int Column { get => _column; set => _column = value; }
        public string Value { get => _value; set => _value = value; }
        public string Workbook { get => _workbook; set => _workbook = value; }
        public string Sheet { get => _sheet; set => _sheet = value; }
        public string ActiveWorkbook { get => _activeWorkbook; set => _activeWorkbook = value; }
        public bool DbExists { get => _dbExists; set => _dbExists = value; }
        public Dictionary<string, DefineCalcAudit> DefineCalcSources { get => _defineCalcSources; set => _defineCalcSources = value; }
        public bool IsFragment { get => _isFragment; set => _isFragment = value; }
    }

    public class CellAuditMemberRow : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so a setter can call Notify()
        /// with no argument; computed properties have no setter of their own and must be named
        /// explicitly, as the Status setter does.
        /// </summary>
        private void Notify([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private string _dimension;
        private string _hierarchy;
        private string _dimensionDisplay;
        private string _reference;
        private string _hierarchyReference;
        private bool _isDefaultMember;
        private bool _isElementIndex;
        private bool _isSubsetName;
        private string _subsetName;
        private string _aliasName;
        private string _attributeName;
        private string _name;
        private string _defineCalcExpression;
        private bool _isVirtualExpression;
        private bool _isVirtualConsolidation;
        private bool _isSubsetReference;
        private bool _isUnregisteredDefineCalc;
        private string _typeBadge;
        private string _virtualExpressionText;
        /// <summary>
        /// New rows start as Valid, so they show the check mark until a warning or error is set.
        /// </summary>
        private CellAuditMemberStatus _status = CellAuditMemberStatus.Valid;
        private string _errorMessage;
        private string _warningMessage;
        private bool _isExpanded;
        private bool _detailsLoading;
        private bool _detailsLoaded;
        private string _elementType;
        private string _elementLevel;
        private string _elementIndex;
        private string _aliasesText;
        private string _detailsError;

        /// <summary>
        /// These plain setters raise no PropertyChanged, so a value changed after binding is not
        /// pushed to the display; a property that must update live needs the Notify pattern used
        /// further down.
        /// </summary>
        public string Dimension { get => _dimension; set => _dimension = value; }
        public string Hierarchy { get => _hierarchy; set => _hierarchy = value; }
        public string DimensionDisplay { get => _dimensionDisplay; set => _dimensionDisplay = value; }
        public string Reference { get => _reference; set => _reference = value; }
        public string HierarchyReference { get => _hierarchyReference; set => _hierarchyReference = value; }
        public bool IsDefaultMember { get => _isDefaultMember; set => _isDefaultMember = value; }
        public bool IsElementIndex { get => _isElementIndex; set => _isElementIndex = value; }
        public bool IsSubsetName { get => _isSubsetName; set => _isSubsetName = value; }
        public string SubsetName { get => _subsetName; set => _subsetName = value; }
        public string AliasName { get => _aliasName; set => _aliasName = value; }
        public string AttributeName { get => _attributeName; set { _attributeName = value; Notify(); } }
        public string Name { get => _name; set { _name = value; Notify(); } }
        public string DefineCalcExpression { get => _defineCalcExpression; set { _defineCalcExpression = value; Notify(); } }
        public bool IsVirtualExpression { get => _isVirtualExpression; set => _isVirtualExpression = value; }
        public bool IsVirtualConsolidation { get => _isVirtualConsolidation; set => _isVirtualConsolidation = value; }
        public bool IsSubsetReference { get => _isSubsetReference; set => _isSubsetReference = value; }
        public bool IsUnregisteredDefineCalc { get => _isUnregisteredDefineCalc; set => _isUnregisteredDefineCalc = value; }
        public string TypeBadge { get => _typeBadge; set { _typeBadge = value; Notify(); } }
        public string VirtualExpressionText { get => _virtualExpressionText; set { _virtualExpressionText = value; Notify(); } }

        public CellAuditMemberStatus Status
        {
            get => _status;
            // StatusGlyph and IsInvalid are computed from _status and have no setters, so without
            // these extra calls their bound views would keep showing the old symbol and flag.
            set { _status = value; Notify(); Notify("StatusGlyph"); Notify("IsInvalid"); }
        }

        public string StatusGlyph
        {
            get
            {
                // Any enum value outside the three listed cases, for example an integer cast to
                // the enum, falls to the default case and shows no symbol.
                switch (_status)
                {
                    case CellAuditMemberStatus.Valid: return "✓";
                    case CellAuditMemberStatus.Warning: return "⚠";
                    case CellAuditMemberStatus.Invalid: return "✗";
                    default: return "";
                }
            }
        }

        public bool IsInvalid => _status == CellAuditMemberStatus.Invalid;

        public string ErrorMessage { get => _errorMessage; set { _errorMessage = value; Notify(); } }
        public string WarningMessage { get => _warningMessage; set { _warningMessage = value; Notify(); } }

        public void AddWarning(string warning)
        {
            // Warnings are joined with newlines: starting from null, adding "A" then "B" gives
            // "A\nB". An existing empty string is not null, so adding "A" to it gives "\nA".
            WarningMessage = WarningMessage == null ? warning : WarningMessage + "\n" + warning;
            // Invalid outranks Warning, so an error status is never downgraded. A row that is
            // already Warning is set again, which still raises the three change events.
            if (Status != CellAuditMemberStatus.Invalid)
                Status = CellAuditMemberStatus.Warning;
        }

        // Expandable details
        public bool IsExpanded { get => _isExpanded; set { _isExpanded = value; Notify(); } }
        public bool DetailsLoading { get => _detailsLoading; set { _detailsLoading = value; Notify(); } }
        /// <summary>
        /// This flag has a plain setter and raises no change event, unlike DetailsLoading above, so
        /// bindings on it do not see updates.
        /// </summary>
        public bool DetailsLoaded { get => _detailsLoaded; set => _detailsLoaded = value; }
        public string ElementType { get => _elementType; set { _elementType = value; Notify(); } }
        public string ElementLevel { get => _elementLevel; set { _elementLevel = value; Notify(); } }
        public string ElementIndex { get => _elementIndex; set { _elementIndex = value; Notify(); } }
        public string AliasesText { get => _aliasesText; set { _aliasesText = value; Notify(); } }
        public string DetailsError { get => _detailsError; set { _detailsError = value; Notify(); } }
    }
}
