/*
 * Audits one spreadsheet cell's database formula against its server, in three stages.
 * LoadMembersAsync resets all per-cell state, resolves the instance and cube from the formula's
 * parameters, parses the member references and validates each row on the server.
 * LoadPropertiesAsync must run after it: it builds a one-cell MDX query from the validated rows
 * and fetches the properties, sandbox and base values, picklist, annotations and drillthrough
 * scripts. LoadMemberDetailsAsync fills in element details for one row when asked. The stages
 * share tm1Instance, tm1CubeName, parseResult, the Members collection and four lookup caches keyed
 * by "dimension.hierarchy"; DefineCalc formulas take their own path that searches connected
 * instances for a cube that answers the query.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Pelbedex.TM1.API;
using Pelbedex.TM1.DB;
using Pelbedex.TM1.UDF;

namespace Pelbedex.TM1.UI
{
    /// <summary>
    /// View model for the Cell Audit pane. Resolves the instance and cube of a cell's formula,
    /// extracts the member references of the formula, validates each one on the server and
    /// loads the cell's properties.
    /// </summary>
    public class CellAuditViewModel
    {
        /// <summary>
        /// Stays null when the instance cannot be resolved, and every later server call depends on
        /// it; for a DefineCalc cell it is set to whichever instance answered the validation query.
        /// </summary>
        private Instance tm1Instance;
        private string tm1InstanceName;
        private string tm1CubeName;
        /// <summary>
        /// Null until parsing succeeds, and LoadPropertiesAsync refuses to run without it; its
        /// Members list also receives an entry for each default member added during loading.
        /// </summary>
        private CellAuditParseResult parseResult;

        /// <summary>
        /// Assigned before any check, so IsDbCell always describes the most recently loaded cell,
        /// even one that is not audited.
        /// </summary>
        public CellAuditCellContext Context { get; private set; }

        public string InstanceDisplay { get; private set; }
        public string CubeDisplay { get; private set; }
        public string InstanceError { get; private set; }
        /// <summary>
        /// Besides a missing cube, this can also hold a hierarchy problem found for a
        /// dimension-style metadata UDF; a non-null value set before validation stops the audit.
        /// </summary>
        public string CubeError { get; private set; }

        // Set when the formula passes more parameters than the function uses.
        public string ParameterWarning { get; private set; }

        public bool IsDbCell
        {
            get { return Context != null && Context.DbExists; }
        }

        public bool IsSubnm { get; private set; }
        /// <summary>
        /// True for both DBRA and DBSA; it selects the attribute check instead of the alias and
        /// subset checks.
        /// </summary>
        public bool IsDbra { get; private set; }

        public bool IsDefineCalc { get; private set; }

        // A custom metadata UDF call found on the cell.
        private MetadataUdf metadataUdf;
        public bool IsMetadata { get { return metadataUdf != null; } }
        /// <summary>
        /// A metadata UDF counts as a dimension formula unless it references a cube; this decides
        /// whether the cube's existence is checked and whether the cube's dimension list is loaded.
        /// </summary>
        public bool IsDimensionFormula { get { return IsSubnm || IsDbra || (metadataUdf != null && !metadataUdf.IsCubeReference); } }

        /// <summary>
        /// Kept as a field because ValidateSubsetElementAsync reads it later to skip the DBS, DBSW
        /// and DBSS functions.
        /// </summary>
        private FunctionType formulaType = FunctionType.NONE;

        /// <summary>
        /// Precedence is DefineCalc, then the metadata UDF's name, then the enum name; a plain
        /// SUBNM formula with no metadata match shows "SUBNM".
        /// </summary>
        public string FormulaDisplayName => IsDefineCalc ? DefineCalcDisplayName
            : metadataUdf != null ? metadataUdf.Name : formulaType.ToString();

        public const string DefineCalcDisplayName = "DefineCalc";

        public ObservableCollection<CellAuditMemberRow> Members { get; } = new ObservableCollection<CellAuditMemberRow>();
        public string MembersError { get; private set; }

        public Cell CellProperties { get; private set; }
        public string PropertiesError { get; private set; }
        public string[] PicklistValues { get; private set; }
        public string PicklistError { get; private set; }

        public Annotation[] Annotations { get; private set; }
        public string AnnotationsError { get; private set; }

        public DrillthroughScript[] DrillthroughScripts { get; private set; }
        public string DrillthroughError { get; private set; }

        public string SandboxName { get; private set; }
        public string SandboxValue { get; private set; }
        public string BaseValue { get; private set; }
        public bool SandboxActive { get; private set; }

        public string MdxExpression { get; private set; }

        /// <summary>
        /// Warnings count as passing, but an empty collection does not, so properties are never
        /// requested for a cell with no rows.
        /// </summary>
        public bool AllMembersValid
        {
            get { return Members.Count > 0 && Members.All(m => m.Status == CellAuditMemberStatus.Valid || m.Status == CellAuditMemberStatus.Warning); }
        }

        public int InvalidMemberCount
        {
            get { return Members.Count(m => m.Status == CellAuditMemberStatus.Invalid); }
        }

        public int WarningMemberCount
        {
            get { return Members.Count(m => m.Status == CellAuditMemberStatus.Warning); }
        }

        // Server lookups made while auditing a cell are cached here; they are cleared for each new cell.
        private readonly Dictionary<string, List<ElementAttribute>> attributesCache = new Dictionary<string, List<ElementAttribute>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Private and public subsets are cached separately because FindSubsetElementAsync asks for
        /// both lists and prefers the private one.
        /// </summary>
        private readonly Dictionary<string, List<Subset>> publicSubsetsCache = new Dictionary<string, List<Subset>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<Subset>> privateSubsetsCache = new Dictionary<string, List<Subset>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the result of each hierarchy check; a null value means the hierarchy passed, and
        /// TryGetValue still finds that entry, so a passing check is not repeated either.
        /// </summary>
        private readonly Dictionary<string, string> hierarchyCheckCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Every field is reset first so that an early return at any stage leaves no values from
        /// the previous cell; each stage that fails sets its error property and returns, and later
        /// stages run only when earlier ones succeed.
        /// </summary>
        public async Task LoadMembersAsync(CellAuditCellContext context)
        {
            Context = context;

            tm1Instance = null;
            tm1InstanceName = null;
            tm1CubeName = null;
            parseResult = null;
            this.formulaType = FunctionType.NONE;
            metadataUdf = null;
            IsSubnm = false;
            IsDbra = false;
            IsDefineCalc = false;
            InstanceDisplay = null;
            CubeDisplay = null;
            InstanceError = null;
            CubeError = null;
            ParameterWarning = null;
            MembersError = null;
            MdxExpression = null;

            // Cached lookups are dropped here so that each cell is checked against the current
            // state of the server.
            Members.Clear();
            attributesCache.Clear();
            publicSubsetsCache.Clear();
            privateSubsetsCache.Clear();
            hierarchyCheckCache.Clear();
            // Clears the previous cell's properties so they are not shown next to the new cell's
            // members before LoadPropertiesAsync runs again.
            ResetProperties();

            if (!context.DbExists)
            {
                // Only DB formulas are audited.
                return;
            }

            // DefineCalc formulas are tested before the formula type is read because their
            // parameters are not an instance and cube reference and take a separate validation
            // path.
            if (CellAuditQuery.IsDefineCalcFormula(context.Formula))
            {
                IsDefineCalc = true;
                await AddDefineCalcMemberAsync(context);
                return;
            }

            // Resolve instance and cube first (slice 1).
            var formulaType = FunctionHelper.CheckFormulaType(context.Formula);
            // The local declared just above shadows this field, so it is copied here for later use
            // by ValidateSubsetElementAsync.
            this.formulaType = formulaType;
            // IsDimensionFormula depends on this match and on the two flags below, so all three
            // must be set before the instance text is resolved.
            metadataUdf = CellAuditParser.MatchMetadataUdf(context.Formula);
            IsSubnm = formulaType == FunctionType.SUBNM;
            IsDbra = formulaType == FunctionType.DBRA || formulaType == FunctionType.DBSA;

            // For the DBS* functions the instance reference is the second parameter.
            var instanceIndex = formulaType == FunctionType.DBS || formulaType == FunctionType.DBSW
                || formulaType == FunctionType.DBSS || formulaType == FunctionType.DBSA ? 1 : 0;

            // The evaluated text is what gets resolved, while the raw parameter, with quotes
            // stripped, is shown in parentheses as the source of that value; a missing parameter
            // yields an empty string, which then fails inside the try block.
            var instanceText = context.ParametersEvaluated.Count > instanceIndex
                ? context.ParametersEvaluated[instanceIndex] : string.Empty;
            var instanceReference = context.Parameters.Count > instanceIndex
                ? context.Parameters[instanceIndex].Replace(Constants.STRING_QUOTE, string.Empty) : string.Empty;

            try
            {
                var instanceName = InstanceName.Split(instanceText);

                if (instanceName.IsInvalid)
                {
                    // This exception is caught below: the log receives its message, while the user
                    // sees only the generic not-connected text.
                    throw new Exception("'" + instanceText + "' is not a valid " + (IsDimensionFormula ? "instance:dimension" : "instance:cube") + " reference.");
                }

                tm1InstanceName = instanceName.Instance;
                tm1CubeName = instanceName.Name;
                InstanceDisplay = tm1InstanceName + " (" + instanceReference + ")";

                // For a dimension formula, show the dimension and hierarchy rather than a cube.
                var cubeText = IsDimensionFormula && instanceName.Has3Parts
                    ? instanceName.Name + "." + instanceName.ID
                    : tm1CubeName;
                // For a three-part dimension reference the cube column shows the Name and ID parts
                // joined by a dot, with the raw reference after it.
                CubeDisplay = cubeText + " (" + instanceReference + ")";

                // Any exception from this lookup is handled by the catch below, which leaves
                // tm1Instance null.
                tm1Instance = Instances.Current[tm1InstanceName];

                // Dimension formulas skip this check because their Name part is a dimension rather
                // than a cube.
                if (!IsDimensionFormula && !tm1Instance.Cubes.ContainsKey(tm1CubeName))
                {
                    CubeError = "Cube '" + tm1CubeName + "' was not found on instance '" + tm1InstanceName + "'.";
                }
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, "Failed to resolve the instance for formula {0}.", context.Formula);
                // The null-coalescing keeps any display text already built before the failure and
                // otherwise falls back to the raw evaluated text.
                InstanceDisplay = InstanceDisplay ?? instanceText;
                CubeDisplay = CubeDisplay ?? instanceText;
                InstanceError = "Instance '" + instanceText + "' is not connected.";
                tm1Instance = null;
            }

            // Members stays empty on this return, so AllMembersValid is false and
            // LoadPropertiesAsync declines to query.
            if (tm1Instance == null || CubeError != null)
            {
                return;
            }

            // Slice 2: parse the formula's members.
            string[] cubeDimensions = null;

            // Only cube formulas need the cube's dimension list; it stays null for dimension
            // formulas and is passed in that state to the parser and to
            // AddMetadataCubeReferenceMember.
            if (!IsDimensionFormula)
            {
                try
                {
                    // CubeDimensions returns its array directly, so Task.Run moves the call off
                    // the calling thread.
                    cubeDimensions = await Task.Run(() => tm1Instance.CubeDimensions(tm1CubeName));
                }
                catch (Exception ex)
                {
                    AddIn.Error(ex, "Failed to resolve the dimensions of cube {0}.", tm1CubeName);
                    MembersError = "Failed to resolve the dimensions of cube '" + tm1CubeName + "': " + ex.Message;
                    return;
                }
            }

            try
            {
                // The parser receives both the raw and the evaluated parameters, so each member
                // keeps its reference text alongside its value.
                parseResult = CellAuditParser.Parse(context.Formula, context.Parameters, context.ParametersEvaluated, cubeDimensions);
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, "Failed to parse formula {0}.", context.Formula);
                MembersError = "Failed to parse the formula: " + ex.Message;
                return;
            }

            // Null unless the parser reported surplus parameters.
            ParameterWarning = parseResult.ParameterCountWarning;

            foreach (var member in parseResult.Members)
            {
                // The subset, alias and attribute names are copied to every row, but only the
                // first row is checked against them further down.
                Members.Add(new CellAuditMemberRow
                {
                    Dimension = member.Dimension,
                    Hierarchy = member.Hierarchy,
                    DimensionDisplay = member.DimensionDisplay,
                    Name = member.Name,
                    Reference = member.Reference,
                    HierarchyReference = member.HierarchyReference,
                    SubsetName = IsSubnm && !string.IsNullOrEmpty(parseResult.SubsetName) ? parseResult.SubsetName : null,
                    // The alias and attribute slots are only meaningful for SUBNM, metadata UDFs and DBRA/DBSA.
                    AliasName = (IsSubnm || IsMetadata) && !string.IsNullOrEmpty(parseResult.AliasName) ? parseResult.AliasName : null,
                    AttributeName = IsDbra && !string.IsNullOrEmpty(parseResult.AttributeName) ? parseResult.AttributeName : null,
                    IsElementIndex = member.IsElementIndex,
                    IsSubsetName = member.IsSubsetName
                });
            }

            // Add a row for each dimension the formula came up one member short in, showing the
            // default member TM1 substitutes for it, so the audit lists every dimension.
            foreach (var dimension in parseResult.MissingDimensions)
            {
                // The dimension name is also used as the hierarchy name, so the default member is
                // looked up on the dimension's same-named hierarchy.
                var row = new CellAuditMemberRow { Dimension = dimension, Hierarchy = dimension, DimensionDisplay = dimension, IsDefaultMember = true };

                Members.Add(row);

                try
                {
                    // On failure the row is still listed and marked Invalid, so the audit shows
                    // which dimension could not be filled.
                    var defaultMember = await tm1Instance.GetDefaultHierarchyMember(dimension, dimension);
                    row.Name = defaultMember.Name;
                    row.Status = CellAuditMemberStatus.Valid;
                }
                catch (Exception ex)
                {
                    AddIn.Error(ex, "Failed to resolve the default member of dimension {0}.", dimension);
                    row.ErrorMessage = "Failed to resolve the default member of dimension '" + dimension + "': " + ex.Message;
                    row.Status = CellAuditMemberStatus.Invalid;
                }

                // The same entry is added to the parse result's member list, keeping it aligned
                // with the row list for the subset check below.
                parseResult.Members.Add(new CellAuditMember
                {
                    Dimension = dimension,
                    Hierarchy = dimension,
                    Name = row.Name,
                    IsDefaultMember = true
                });
            }

            // Slice 3: validate the members server-side.
            for (var i = 0; i < Members.Count; i++)
            {
                // Rows are validated one after another and each call is awaited, so hierarchy,
                // attribute and subset lookups cached for one row are reused by the next.
                var row = Members[i];

                // A dimension's default member is server-resolved above, so there is nothing to check.
                if (row.IsDefaultMember)
                {
                    continue;
                }

                // ValidateMemberAsync catches its own exceptions, so one failing row never stops
                // the rest from being checked.
                await ValidateMemberAsync(row);
            }

            // A metadata UDF that references its cube names a dimension of that cube by position.
            if (IsMetadata && metadataUdf.IsCubeReference && CubeError == null)
            {
                // This row is added after the validation loop, so it gets only the positional
                // check inside that method and no element lookup.
                AddMetadataCubeReferenceMember(context, cubeDimensions);
            }

            // A dimension-style metadata UDF that produced no member rows still has its reference
            // checked as a hierarchy: the ID part for a three-part reference, otherwise the Name
            // part, with tm1CubeName holding the dimension. A null result means the check passed.
            if (IsMetadata && !metadataUdf.IsCubeReference && Members.Count == 0 && CubeError == null && parseResult?.InstanceCube != null && !parseResult.InstanceCube.IsInvalid)
            {
                var dimensionReference = parseResult.InstanceCube.Has3Parts ? parseResult.InstanceCube.ID : parseResult.InstanceCube.Name;
                var referenceError = await tm1Instance.CheckDimensionHierarchy(tm1CubeName, dimensionReference);
                if (referenceError != null)
                {
                    CubeError = referenceError;
                }
            }

            // SUBNM and metadata UDFs name an alias; check it on the hierarchy.
            if ((IsSubnm || IsMetadata) && Members.Count > 0 && !string.IsNullOrEmpty(Members[0].AliasName))
            {
                // Only the first row carries the alias in practice, so only it is checked.
                await ValidateSubsetAliasAsync(Members[0]);
            }

            if (IsDbra && Members.Count > 0)
            {
                // Runs even when no attribute is named, so that case is reported on the first row.
                await ValidateAttributeAsync(Members[0]);
            }

            // For SUBNM, check that the member belongs to the named subset.
            if (IsSubnm && Members.Count > 0 && Members[0].Status == CellAuditMemberStatus.Valid && !string.IsNullOrEmpty(Members[0].SubsetName)
                && !IsNumeric(parseResult.Members[0].Name) && Members[0].DefineCalcExpression == null
                && !Members[0].IsVirtualExpression && !Members[0].IsVirtualConsolidation)
            {
                // The name check uses the parse result because ResolveElementAsync may already
                // have replaced the row's name, turning an index such as "3" into the element's
                // name; a numeric index was already resolved within the subset and is not checked
                // again.
                await ValidateSubsetAsync(Members[0]);
            }
        }

        /// <summary>
        /// A metadata UDF that references its cube passes the position of a dimension of that
        /// cube; add a row for the dimension at that position.
        /// </summary>
        private void AddMetadataCubeReferenceMember(CellAuditCellContext context, string[] cubeDimensions)
        {
            // The position is read from the second evaluated parameter and the raw second
            // parameter is kept as the row's reference.
            var textValue = context.ParametersEvaluated.Count > 1 ? context.ParametersEvaluated[1] : null;
            const NumberStyles numberStyles = NumberStyles.Float;
            var row = new CellAuditMemberRow
            {
                Reference = context.Parameters.Count > 1 ? context.Parameters[1] : null,
                Name = textValue
            };

            // Parsing uses the invariant culture with floating-point syntax, so "2" and "2.0" both
            // yield position 2, while "two" or an empty value marks the row Invalid.
            if (string.IsNullOrEmpty(textValue) || !double.TryParse(textValue, numberStyles, CultureInfo.InvariantCulture, out var position))
            {
                row.ErrorMessage = "A numeric dimension-element key is required.  '" + textValue + "' is not numeric.";
                row.Status = CellAuditMemberStatus.Invalid;
            }
            else if (cubeDimensions == null)
            {
                // Without the cube's dimension list, the position cannot be checked.
                row.ErrorMessage = "Dimension membership has not been verified.";
                row.Status = CellAuditMemberStatus.Invalid;
            }
            else if (position < 1 || position > cubeDimensions.Length)
            {
                row.ErrorMessage = string.Format("Formula position {2} is outside cube '{0}', which has {1} dimensions.", tm1CubeName, cubeDimensions.Length, textValue);
                row.Status = CellAuditMemberStatus.Invalid;
            }
            else
            {
                // Converts to a zero-based index: position 2 selects cubeDimensions[1]; the cast
                // truncates, so "2.7" also selects cubeDimensions[1].
                var dimension = cubeDimensions[(int)position - 1];
                row.Dimension = dimension;
                row.Hierarchy = dimension;
                row.DimensionDisplay = dimension;
                row.Status = CellAuditMemberStatus.Valid;
            }

            // Added whatever the outcome, so the audit shows the reference even when it failed.
            Members.Add(row);
        }

        /// <summary>
        /// Validate and enrich one member row in place: hierarchy first, then element
        /// (or subset/virtual member).
        /// </summary>
        private async Task ValidateMemberAsync(CellAuditMemberRow row)
        {
            // The branches are tried in a fixed order, and the first that applies decides the row:
            // hierarchy check, named subset, element index, virtual expression, virtual
            // consolidation, registered DefineCalc, sheet DefineCalc source, numeric SUBNM index,
            // and finally a plain element lookup with a subset fallback.
            try
            {
                // A hierarchy other than the dimension's own must exist on the dimension.
                if (!string.IsNullOrEmpty(row.Hierarchy) && !IsSameName(row.Hierarchy, row.Dimension))
                {
                    // A bad hierarchy ends the row's validation, because checking the element
                    // would only repeat the failure.
                    var error = await ValidateHierarchyAsync(row.Dimension, row.Hierarchy);

                    if (error != null)
                    {
                        row.ErrorMessage = "Hierarchy '" + row.Hierarchy + "' does not exist on dimension '" + row.Dimension + "': " + error;
                        row.Status = CellAuditMemberStatus.Invalid;
                        return;
                    }
                }

                if (row.IsSubsetName)
                {
                    await ValidateNamedSubsetAsync(row);
                }
                else if (row.IsElementIndex)
                {
                    // An element index must be a number; a reference such as "!x" reaches here
                    // with the name "x" and is rejected.
                    if (!IsNumeric(row.Name))
                    {
                        row.ErrorMessage = "'" + row.Name + "' is not a valid element index; expected '!n', for example '!1'.";
                        row.Status = CellAuditMemberStatus.Invalid;
                        return;
                    }

                    // The numeric index is replaced with the name of the element at that position.
                    await ResolveElementAsync(row);
                }
                else if (!string.IsNullOrEmpty(row.Name) && row.Name.StartsWith(AddIn.VirtualExpressionPrefix))
                {
                    row.IsVirtualExpression = true;
                    row.TypeBadge = "Virtual member";
                    // The text after the prefix is the expression itself, shown as is; no server
                    // check is made for a virtual expression.
                    row.VirtualExpressionText = row.Name.Substring(AddIn.VirtualExpressionPrefix.Length);
                    row.Status = CellAuditMemberStatus.Valid;
                }
                else if (!string.IsNullOrEmpty(row.Name) && row.Name.StartsWith(AddIn.VirtualConsolidationPrefix))
                {
                    row.IsVirtualConsolidation = true;
                    row.TypeBadge = "Virtual consolidation";

                    var consolidation = row.Name.Substring(AddIn.VirtualConsolidationPrefix.Length);
                    row.VirtualExpressionText = consolidation;

                    // Every member of the consolidation is checked individually.
                    var members = FunctionHelper.SplitConsolidationTrimBrackets(consolidation);
                    // Starts null, and C# string concatenation treats null as empty, so the first
                    // problem becomes the whole string; if every part passes, it stays null and
                    // the row is Valid.
                    string problems = null;

                    for (var i = 0; i < members.Count; i++)
                    {
                        // CheckDimensionElement returns null or an empty string when the element
                        // exists, the same convention used for plain members below.
                        var problem = await tm1Instance.CheckDimensionElement(row.Dimension, row.Hierarchy, members[i]);

                        if (!string.IsNullOrEmpty(problem))
                        {
                            problems += problem;
                        }
                    }

                    row.ErrorMessage = problems;
                    row.Status = problems == null ? CellAuditMemberStatus.Valid : CellAuditMemberStatus.Invalid;
                }
                else
                {
                    // A DEFINE*TT member lives on a dimension unknown to the cube, so the TM1
                    // server would report it as invalid. Validate it locally from the registry.
                    var definition = string.IsNullOrEmpty(row.Name) ? null
                        : DefineCalcRegistry.FindByMemberName(row.Dimension, row.Hierarchy, row.Name);

                    // The registry is searched by dimension, hierarchy and member name, and a
                    // match skips the server lookup entirely.
                    if (definition != null)
                    {
                        // Show the registered expression re-targeted at the cell's dimension.
                        row.DefineCalcExpression = definition.RemapExpression(row.Dimension, row.Hierarchy);
                        row.TypeBadge = DefineCalcDisplayName;
                        row.Status = CellAuditMemberStatus.Valid;
                        return;
                    }

                    // A second chance for DefineCalc members that are not in the registry but are
                    // defined by a source the cell context knows about.
                    if (TryResolveDefineCalcMember(row))
                    {
                        return;
                    }

                    // A numeric SUBNM member is an index into the subset.
                    if (IsSubnm && IsNumeric(row.Name))
                    {
                        // ResolveElementAsync passes the row's subset name, so the index counts
                        // positions within that subset.
                        await ResolveElementAsync(row);
                        return;
                    }

                    var error = await tm1Instance.CheckDimensionElement(row.Dimension, row.Hierarchy, row.Name);

                    // An empty error string is normalized to null so that Status can be derived
                    // from a single null test.
                    row.ErrorMessage = string.IsNullOrEmpty(error) ? null : error;
                    row.Status = row.ErrorMessage == null ? CellAuditMemberStatus.Valid : CellAuditMemberStatus.Invalid;

                    // A member that does not exist might name a subset.
                    if (row.Status == CellAuditMemberStatus.Invalid && !IsDimensionFormula && !IsMetadata)
                    {
                        // This may turn the row back to Valid if the name matches a subset and the
                        // server configuration allows it.
                        await ValidateSubsetElementAsync(row);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the branches above ends here, marking only this row Invalid.
                AddIn.Error(ex, "Failed to validate member '{2}' of dimension '{0}' and hierarchy '{1}'.", row.Dimension, row.Hierarchy, row.Name);
                row.ErrorMessage = ex.Message;
                row.Status = CellAuditMemberStatus.Invalid;
            }
        }

        /// <summary>
        /// Matches the row's reference text, trimmed, to a DefineCalc source known to the cell
        /// context; MatchesMember must also confirm the dimension and name. The flag it sets makes
        /// MemberExpression send the expression itself, rather than the name, into the properties
        /// query.
        /// </summary>
        private bool TryResolveDefineCalcMember(CellAuditMemberRow row)
        {
            var defineCalcSources = Context == null ? null : Context.DefineCalcSources;
            if (defineCalcSources == null || string.IsNullOrEmpty(row.Reference))
            {
                return false;
            }

            if (!defineCalcSources.TryGetValue(row.Reference.Trim(), out var source)
                || !CellAuditQuery.MatchesMember(source, row.Dimension, row.Name))
            {
                return false;
            }

            row.DefineCalcExpression = source.Definition.RemapExpression(row.Dimension, row.Hierarchy);
            row.IsUnregisteredDefineCalc = true;
            row.TypeBadge = DefineCalcDisplayName;
            row.Status = CellAuditMemberStatus.Valid;
            row.AddWarning("Resolved from DefineCalculation on cube '" + source.SourceAddress + "'.");
            return true;
        }

        /// <summary>
        /// Always adds exactly one row: server from parameter 1, datasource from parameter 0,
        /// member reference from parameter 2. The row fails on an invalid analysis or on server
        /// validation, and after passing it receives warnings when the registry lacks the formula
        /// or holds a different expression.
        /// </summary>
        private async Task AddDefineCalcMemberAsync(CellAuditCellContext context)
        {
            var audit = CellAuditQuery.AnalyseDefineCalc(context.ParametersEvaluated);

            InstanceDisplay = Label(audit.ServerName, "(evaluated server)", context, 1);
            CubeDisplay = Label(audit.Datasource, "(evaluated datasource)", context, 0);

            // When no definition was resolved, the row shows CalcMun as the member name.
            var referenceMember = new CellAuditMember
            {
                Dimension = audit.Definition?.Dimension,
                Hierarchy = audit.Definition?.Hierarchy,
                Name = audit.Definition == null ? audit.CalcMun : audit.Definition.MemberName,
                Reference = context.Parameters.Count > 2 ? context.Parameters[2] : null
            };

            var member = new CellAuditMemberRow
            {
                Dimension = referenceMember.Dimension,
                Hierarchy = referenceMember.Hierarchy,
                DimensionDisplay = referenceMember.DimensionDisplay,
                Name = referenceMember.Name,
                Reference = referenceMember.Reference,
                DefineCalcExpression = audit.Expression,
                TypeBadge = DefineCalcDisplayName
            };

            Members.Add(member);

            if (!audit.IsValid)
            {
                member.ErrorMessage = audit.Error;
                member.Status = CellAuditMemberStatus.Invalid;
                return;
            }

            var error = await ValidateDefineCalcAuditAsync(audit);
            if (error != null)
            {
                member.ErrorMessage = error;
                member.Status = CellAuditMemberStatus.Invalid;
                return;
            }

            member.Status = CellAuditMemberStatus.Valid;

            // The expressions are compared ordinally, so a difference in letter case alone
            // produces the warning.
            var registeredEntry = CellAuditQuery.FindRegistered(audit.Definition);
            if (registeredEntry == null)
            {
                member.AddWarning("This audited DEFINE*TT formula is not registered in the current Cell Audit registry.");
            }
            else if (!string.Equals(registeredEntry.Expression, audit.Definition.Expression, StringComparison.Ordinal))
            {
                member.AddWarning("This audited DEFINE*TT formula differs from the registered expression for the same member: " + registeredEntry.Expression + ".");
            }
        }

        /// <summary>
        /// The .current literal is shown as a dynamic label; the raw parameter, with quotes
        /// stripped, is added in parentheses unless it is empty or starts with a dot. For example,
        /// a value "srv" from a parameter $A$1 gives "srv ($A$1)".
        /// </summary>
        private static string Label(string value, string evaluatedText, CellAuditCellContext context, int index)
        {
            var label = value == Constants.CURRENT_INSTANCE_LITERAL ? "Dynamic .current " + evaluatedText : value;
            var reference = context.Parameters.Count > index ? context.Parameters[index].Replace(Constants.STRING_QUOTE, string.Empty) : string.Empty;

            if (string.IsNullOrEmpty(reference) || reference.StartsWith("."))
            {
                return label;
            }

            return label + " (" + reference + ")";
        }

        /// <summary>
        /// Returns null on success and otherwise a message. For .current every logged-in instance
        /// is tried in turn, and the first that returns a cell wins and sets the instance and cube
        /// fields; a named server is tried alone.
        /// </summary>
        private async Task<string> ValidateDefineCalcAuditAsync(CellAuditQuery.DefineCalcAudit audit)
        {
            List<Instance> instances;

            if (audit.ServerName == Constants.CURRENT_INSTANCE_LITERAL)
            {
                instances = Instances.Current.Values.Where(candidate => candidate.IsLoggedIn).ToList();

                if (instances.Count == 0)
                {
                    return "Audited dynamic .current server is not connected.";
                }
            }
            else
            {
                if (!Instances.Current.TryGetValue(audit.ServerName, out var namedInstance))
                {
                    return "Audited server '" + audit.ServerName + "' was not found.";
                }

                if (!namedInstance.IsLoggedIn)
                {
                    return "Audited server '" + audit.ServerName + "' is not connected.";
                }

                instances = new List<Instance> { namedInstance };
            }

            string lastProblem = null;

            foreach (var instance in instances)
            {
                Cube[] cubes;

                try
                {
                    // If one instance fails to load its cubes, the search moves on to the next
                    // instance instead of stopping.
                    cubes = await instance.LoadCubes();
                }
                catch (Exception ex)
                {
                    AddIn.Error(ex, "Failed to resolve cubes for server '{0}' while auditing a DEFINE*TT cell.", instance.Name);
                    lastProblem = "Failed to load the cubes of '" + instance.Name + "': " + ex.Message;
                    continue;
                }

                // ResolveCube returns null when neither the datasource nor the dimension leads to
                // a cube on this instance.
                var cubeName = CellAuditQuery.ResolveCube(cubes, audit.Datasource, audit.Definition.Dimension);

                if (cubeName == null)
                {
                    // An audited .current datasource is the live cube name. A named datasource is
                    // interpreted as the dimension's literal name, matching the DEFINE*TT registry.
                    lastProblem = audit.Datasource == Constants.CURRENT_INSTANCE_LITERAL
                        ? instance.Name + ": no reporting cube exposes dimension '" + audit.Definition.Dimension + "'."
                        : "Cube '" + audit.Datasource + "' was not found on instance '" + instance.Name + "'.";
                    continue;
                }

                // The prefix marks the name as a virtual expression, the same form
                // MemberExpression produces for unregistered DefineCalc rows.
                var memberToValidate = new Member(audit.Definition.Dimension, audit.Definition.Hierarchy,
                    AddIn.VirtualExpressionPrefix + audit.Expression);
                var mdx = BuildMdxExpression(cubeName, new List<Member> { memberToValidate });

                try
                {
                    var result = await instance.GetCellProperties(mdx);

                    // An empty result counts as a failure for this instance only, and the search
                    // continues.
                    if (result == null || result.Cells == null || result.Cells.Length == 0)
                    {
                        lastProblem = "'" + instance.Name + "': no cell was returned for the audited DEFINE*TT member.";
                        continue;
                    }

                    // Keep these available for the property document's sandbox-impact tab.
                    MdxExpression = mdx;
                    tm1Instance = instance;
                    tm1InstanceName = instance.Name;
                    tm1CubeName = cubeName;

                    if (audit.ServerName == Constants.CURRENT_INSTANCE_LITERAL)
                    {
                        InstanceDisplay = "Dynamic .current server (" + instance.Name + ")";
                    }

                    if (audit.Datasource == Constants.CURRENT_INSTANCE_LITERAL)
                    {
                        CubeDisplay = "Dynamic .current cube (" + cubeName + ")";
                    }

                    return null;
                }
                catch (Exception ex)
                {
                    // A failed query is logged at debug level and the next instance is tried.
                    AddIn.Debug(ex, "Audited DEFINE*TT MDX validation failed for server '{0}', expression '{1}'.", instance.Name, mdx);
                    lastProblem = instance.Name + ": " + ex.Message;
                }
            }

            // Every pass through the loop that does not return sets lastProblem, and the list is
            // never empty here, so this value is non-null.
            return lastProblem;
        }

        /// <summary>
        /// A member that is not an element of its dimension may name a subset; reference the
        /// subset when the server supports subsets in DBRW.
        /// </summary>
        private async Task ValidateSubsetElementAsync(CellAuditMemberRow row)
        {
            // Skipped for an empty name and for the DBS, DBSW and DBSS functions; in those cases
            // the row keeps its not-found error.
            if (string.IsNullOrEmpty(row.Name) || formulaType == FunctionType.DBS || formulaType == FunctionType.DBSW || formulaType == FunctionType.DBSS)
            {
                return;
            }

            try
            {
                var match = await FindSubsetElementAsync(row.Dimension, row.Hierarchy, row.Name);
                if (match == null)
                {
                    return;
                }

                // GetValueOrDefault treats an unset option as false. When enabled, the row becomes
                // a Subsetize expression that MemberExpression sends into the properties query.
                if (AddIn.Config().SupportSubsetsInDBRW.GetValueOrDefault())
                {
                    row.IsSubsetReference = true;
                    row.TypeBadge = "Subset";
                    row.VirtualExpressionText = "Subsetize(" + row.Dimension + ", " + row.Hierarchy + ", \"" + match.MatchedSubset.Name + "\")";
                    row.ErrorMessage = null;
                    row.Status = CellAuditMemberStatus.Valid;

                    if (match.IsPrivate)
                    {
                        row.AddWarning(SubsetElementWarning(match.MatchedSubset.Name, "other users cannot resolve this reference"));
                    }
                }
                else
                {
                    // Appends the hint to the element-not-found message already on the row; the
                    // row stays Invalid.
                    row.ErrorMessage += " '" + row.Name + "' is a subset element of '" + match.MatchedSubset.Name
                        + "'. Set SupportSubsetsInDBRW=Y in tm1p.ini to reference this element because DBRW does not support virtual members.";
                }
            }
            catch (Exception ex)
            {
                // A failed subset lookup is only logged, so the row keeps the result of the
                // element check.
                AddIn.Error(ex, "Failed to verify member '{2}' against the subsets of dimension '{0}' and hierarchy '{1}'.", row.Dimension, row.Hierarchy, row.Name);
            }
        }

        /// <summary>
        /// Builds the private-subset warning text; for example, a subset "Mine" with usage "x"
        /// gives "'Mine' is a private subset: x.".
        /// </summary>
        private static string SubsetElementWarning(string subsetName, string usage)
        {
            return "'" + subsetName + "' is a private subset: " + usage + ".";
        }

        /// <summary>
        /// Find a subset by name, private subsets first, then public ones.
        /// </summary>
        private async Task<SubsetMatch> FindSubsetElementAsync(string dimension, string hierarchy, string subsetName)
        {
            // Returns null for an empty name without calling the server, and also when neither
            // list holds a matching subset.
            if (string.IsNullOrEmpty(subsetName))
            {
                return null;
            }

            var privateSubsets = await GetSubsetsAsync(dimension, hierarchy, true);
            // Private subsets are searched first, so a private subset shadows a public one with
            // the same name.
            var privateSubset = FindSubset(privateSubsets, subsetName);
            if (privateSubset != null)
            {
                return new SubsetMatch { MatchedSubset = privateSubset, IsPrivate = true };
            }

            var publicSubsets = await GetSubsetsAsync(dimension, hierarchy, false);
            var publicSubset = FindSubset(publicSubsets, subsetName);
            return publicSubset == null ? null : new SubsetMatch { MatchedSubset = publicSubset, IsPrivate = false };
        }

        /// <summary>
        /// Names are compared after MemberHelper.RemoveWhiteSpace and ignoring case; a null becomes
        /// an empty string, so two nulls count as the same name.
        /// </summary>
        private static bool IsSameName(string left, string right)
        {
            return string.Equals(MemberHelper.RemoveWhiteSpace(left ?? string.Empty), MemberHelper.RemoveWhiteSpace(right ?? string.Empty), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Check that a hierarchy belongs to its dimension. Cached per dimension and hierarchy.
        /// </summary>
        private async Task<string> ValidateHierarchyAsync(string dimension, string hierarchy)
        {
            // For example, dimension "Region" with hierarchy "Alt" gives the key "Region.Alt".
            var key = dimension + Constants.DOT + hierarchy;

            if (hierarchyCheckCache.TryGetValue(key, out var cached))
            {
                return cached;
            }

            // The assignment expression both stores and returns the server's answer, including
            // null for a hierarchy that passed.
            return hierarchyCheckCache[key] = await tm1Instance.CheckDimensionHierarchy(dimension, hierarchy);
        }

        /// <summary>
        /// Applies the same same-name rule as ValidateMemberAsync and reads the same cache, so a
        /// hierarchy already checked costs no further server call.
        /// </summary>
        private async Task<bool> HasHierarchyErrorAsync(CellAuditMemberRow row)
        {
            if (string.IsNullOrEmpty(row.Hierarchy) || IsSameName(row.Hierarchy, row.Dimension))
            {
                return false;
            }

            return await ValidateHierarchyAsync(row.Dimension, row.Hierarchy) != null;
        }

        private async Task<List<ElementAttribute>> GetAttributesAsync(string dimension, string hierarchy)
        {
            var key = dimension + Constants.DOT + hierarchy;

            if (attributesCache.TryGetValue(key, out var cached))
            {
                return cached;
            }

            // Each hierarchy's attribute list is fetched once per cell and shared by the alias
            // check, the attribute check and the details loader.
            return attributesCache[key] = await tm1Instance.GetHierarchyAttributes(dimension, hierarchy);
        }

        private async Task<List<Subset>> GetSubsetsAsync(string dimension, string hierarchy, bool privateSubsets)
        {
            // Picks the cache matching the requested kind of subset so that private and public
            // lists never overwrite each other.
            var cache = privateSubsets ? privateSubsetsCache : publicSubsetsCache;
            var key = dimension + Constants.DOT + hierarchy;

            if (cache.TryGetValue(key, out var cached))
            {
                return cached;
            }

            return cache[key] = privateSubsets
                ? await tm1Instance.GetPrivateSubsets(dimension, hierarchy)
                : await tm1Instance.GetSubsets(dimension, hierarchy);
        }

        /// <summary>
        /// Matching ignores case and uses the same whitespace normalization as IsSameName; the
        /// first match in server order is returned.
        /// </summary>
        private static Subset FindSubset(List<Subset> subsets, string name)
        {
            var requestedName = MemberHelper.RemoveWhiteSpace(name);
            return subsets.FirstOrDefault(item => string.Equals(MemberHelper.RemoveWhiteSpace(item.Name), requestedName, StringComparison.OrdinalIgnoreCase));
        }

        private class SubsetMatch
        {
            /// <summary>
            /// The subset as the server named it, so rows can show the server's spelling.
            /// </summary>
            public Subset MatchedSubset;
            /// <summary>
            /// True when the match came from the private list; drives the visibility warnings.
            /// </summary>
            public bool IsPrivate;
        }

        /// <summary>
        /// A member that names a subset is resolved to that subset.
        /// </summary>
        private async Task ValidateNamedSubsetAsync(CellAuditMemberRow row)
        {
            // A subset-name row with no name is Invalid before any server call is made.
            if (string.IsNullOrEmpty(row.Name))
            {
                row.ErrorMessage = "No subset is named.";
                row.Status = CellAuditMemberStatus.Invalid;
                return;
            }

            var subsetMatch = await FindSubsetElementAsync(row.Dimension, row.Hierarchy, row.Name);

            if (subsetMatch != null)
            {
                // The row takes the server's spelling of the subset name.
                row.Name = subsetMatch.MatchedSubset.Name;
                row.Status = CellAuditMemberStatus.Valid;

                if (subsetMatch.IsPrivate)
                {
                    row.AddWarning(SubsetElementWarning(subsetMatch.MatchedSubset.Name, "other users cannot resolve this reference"));
                }
            }
            else
            {
                row.ErrorMessage = "Subset '" + row.Name + "' was not found in dimension " + row.DimensionDisplay + ".";
                row.Status = CellAuditMemberStatus.Invalid;
            }
        }

        /// <summary>
        /// SUBNM names a subset; check that it exists and that the member belongs to it.
        /// </summary>
        private async Task ValidateSubsetAsync(CellAuditMemberRow row)
        {
            // Problems here are reported through AddWarning, not ErrorMessage, and Status is never
            // set to Invalid, since the member itself already passed validation.
            try
            {
                var subsetMatch = await FindSubsetElementAsync(row.Dimension, row.Hierarchy, row.SubsetName);
                if (subsetMatch == null)
                {
                    row.AddWarning("Subset '" + row.SubsetName + "' was not found in dimension " + row.DimensionDisplay + ".");
                    return;
                }

                if (subsetMatch.IsPrivate)
                {
                    row.AddWarning(SubsetElementWarning(subsetMatch.MatchedSubset.Name, "other users see a different list"));
                }

                // IsPrivate is passed so that the server checks the subset that was actually
                // matched; a non-null result means the element is not in it.
                var error = await tm1Instance.CheckSubsetElement(row.Dimension, row.Hierarchy, subsetMatch.MatchedSubset.Name, row.Name, subsetMatch.IsPrivate);

                if (error != null)
                {
                    row.AddWarning("Element '" + row.Name + "' is not in subset '" + subsetMatch.MatchedSubset.Name + "'.");
                }
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, "Failed to check subset '{0}' of dimension '{1}' and hierarchy '{2}'.", row.SubsetName, row.Dimension, row.Hierarchy);
                row.AddWarning("Could not check subset '" + row.SubsetName + "': " + ex.Message);
            }
        }

        /// <summary>
        /// The alias parameter must name an alias attribute of the hierarchy.
        /// </summary>
        private async Task ValidateSubsetAliasAsync(CellAuditMemberRow row)
        {
            // Skipped when the hierarchy is invalid, since the row already carries that error.
            if (await HasHierarchyErrorAsync(row))
            {
                return;
            }

            var aliasName = row.AliasName;
            string problem = null;

            try
            {
                var attributes = await GetAttributesAsync(row.Dimension, row.Hierarchy);
                var requestedName = MemberHelper.RemoveWhiteSpace(aliasName);
                // The alias is matched by whitespace-normalized name ignoring case, and must then
                // have the type "Alias", compared ignoring case.
                var attribute = attributes.FirstOrDefault(candidate => string.Equals(MemberHelper.RemoveWhiteSpace(candidate.Name), requestedName, StringComparison.OrdinalIgnoreCase));

                if (attribute == null)
                {
                    problem = "Alias '" + aliasName + "' was not found in dimension " + row.DimensionDisplay + ".";
                }
                else if (!string.Equals(attribute.Type, "Alias", StringComparison.OrdinalIgnoreCase))
                {
                    problem = "'" + aliasName + "' is a " + attribute.Type + " attribute, not an alias.";
                }
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, "Failed to validate alias '{0}' of dimension '{1}' and hierarchy '{2}'.", aliasName, row.Dimension, row.Hierarchy);
                problem = "Could not check alias '" + aliasName + "': " + ex.Message;
            }

            if (problem != null)
            {
                // The problem is appended to any existing message rather than replacing it, so
                // earlier errors stay visible.
                row.ErrorMessage = row.ErrorMessage == null ? problem : row.ErrorMessage + " " + problem;
                row.Status = CellAuditMemberStatus.Invalid;
            }
        }

        /// <summary>
        /// DBRA/DBSA name an attribute; check that it exists on the hierarchy and show its type.
        /// </summary>
        private async Task ValidateAttributeAsync(CellAuditMemberRow row)
        {
            // Skipped when the hierarchy is invalid, for the same reason as the alias check.
            if (await HasHierarchyErrorAsync(row))
            {
                return;
            }

            var attributeName = row.AttributeName;

            if (string.IsNullOrEmpty(attributeName))
            {
                // An empty attribute name is an error for DBRA and DBSA, and the message is
                // appended to any existing one.
                row.ErrorMessage = row.ErrorMessage == null ? "The formula names no attribute." : row.ErrorMessage + " The formula names no attribute.";
                row.Status = CellAuditMemberStatus.Invalid;
                return;
            }

            string problem = null;

            try
            {
                var attributes = await GetAttributesAsync(row.Dimension, row.Hierarchy);
                var requestedName = MemberHelper.RemoveWhiteSpace(attributeName);
                var attribute = attributes.FirstOrDefault(candidate => string.Equals(MemberHelper.RemoveWhiteSpace(candidate.Name), requestedName, StringComparison.OrdinalIgnoreCase));

                if (attribute == null)
                {
                    problem = "Attribute '" + attributeName + "' was not found in dimension " + row.DimensionDisplay;
                }
                else
                {
                    // On success the displayed name becomes the server's spelling, followed by the
                    // attribute type in parentheses.
                    row.AttributeName = attribute.Name + " (" + attribute.Type + ")";
                }
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, "Failed to validate attribute '{0}' of dimension '{1}' and hierarchy '{2}'.", attributeName, row.Dimension, row.Hierarchy);
                problem = "Could not check attribute '" + attributeName + "': " + ex.Message;
            }

            if (problem != null)
            {
                row.ErrorMessage = row.ErrorMessage == null ? problem : row.ErrorMessage + " " + problem;
                row.Status = CellAuditMemberStatus.Invalid;
            }
        }

        /// <summary>
        /// Uses floating-point syntax and the invariant culture, so "3", "-2", "1.5" and "1e3"
        /// count as numeric, while "1,5", an empty string and null do not.
        /// </summary>
        private static bool IsNumeric(string value) => !string.IsNullOrEmpty(value) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _);

        /// <summary>
        /// Resolve a numeric index to the element at that position, within the row's subset if it names one.
        /// </summary>
        private async Task ResolveElementAsync(CellAuditMemberRow row)
        {
            // The original index text is kept for messages because row.Name is overwritten on
            // success.
            var index = row.Name;

            try
            {
                // Callers check IsNumeric first; a null SubsetName means the position is counted
                // across the whole hierarchy.
                var element = await tm1Instance.GetDimensionElement(row.Dimension, row.Hierarchy, double.Parse(index, NumberStyles.Float, CultureInfo.InvariantCulture), row.SubsetName);

                // A null or nameless element means no element exists at that position.
                if (element == null || string.IsNullOrEmpty(element.Name))
                {
                    row.ErrorMessage = "No element was found at index " + index;
                    row.Status = CellAuditMemberStatus.Invalid;
                    return;
                }

                row.Name = element.Name;
                row.Status = CellAuditMemberStatus.Valid;

                // An index into a private subset resolves only for the subset's owner, so a
                // warning is added.
                if (!string.IsNullOrEmpty(row.SubsetName))
                {
                    var dependency = await FindSubsetElementAsync(row.Dimension, row.Hierarchy, row.SubsetName);

                    if (dependency != null && dependency.IsPrivate)
                    {
                        row.AddWarning(SubsetElementWarning(dependency.MatchedSubset.Name, "index " + index + " resolves to '" + element.Name + "' for its owner only"));
                    }
                }
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, "Failed to resolve element index '{0}' of dimension '{1}' and hierarchy '{2}'.", index, row.Dimension, row.Hierarchy);
                row.ErrorMessage = "No element was found at index " + index + ": " + ex.Message;
                row.Status = CellAuditMemberStatus.Invalid;
            }
        }

        /// <summary>
        /// Clears everything LoadPropertiesAsync sets; it runs both on each new cell and at the
        /// start of each property load.
        /// </summary>
        private void ResetProperties()
        {
            CellProperties = null;
            PropertiesError = null;
            PicklistValues = null;
            PicklistError = null;
            Annotations = null;
            AnnotationsError = null;
            DrillthroughScripts = null;
            DrillthroughError = null;
            SandboxName = null;
            SandboxValue = null;
            BaseValue = null;
            SandboxActive = false;
        }

        /// <summary>
        /// Fetch the cell's properties, picklist, annotations and drillthrough scripts for the
        /// current member combination. A failure in one part does not hide the others.
        /// </summary>
        public async Task LoadPropertiesAsync()
        {
            // Properties are cleared first so that any early return leaves nothing from an earlier
            // load.
            ResetProperties();

            // These cells do not address a single cube cell, so no query is built for them.
            if (IsDimensionFormula || IsMetadata || IsDefineCalc)
            {
                PropertiesError = $"Cell properties are not shown for a {FormulaDisplayName} cell.";
                return;
            }

            // Requires at least one row and no Invalid rows; warnings are allowed.
            if (tm1Instance == null || parseResult == null || Members.Count == 0 || !AllMembersValid)
            {
                PropertiesError = "Cell properties are not shown until every member passes validation.";
                return;
            }

            var tm1Members = new List<Member>();

            for (var i = 0; i < Members.Count; i++)
            {
                var row = Members[i];
                // Each row becomes a member in row order, so the first parsed member goes on the
                // columns axis and default-member rows come last in the slicer.
                tm1Members.Add(new Member(i, row.Dimension, row.Hierarchy, MemberExpression(row)));
            }

            // The query is kept on the object as well, so other views can reuse it.
            MdxExpression = BuildMdxExpression(tm1CubeName, tm1Members);

            MDXResult result;

            try
            {
                result = await tm1Instance.GetCellProperties(MdxExpression);

                // An empty answer stops the load and sets an error; nothing else is requested.
                if (result == null || result.Cells == null || result.Cells.Length == 0)
                {
                    PropertiesError = "TM1 did not return the cell for this member combination.";
                    return;
                }
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, "Failed to load cell properties of the cell at path {0}.", Context.Address);
                PropertiesError = "Failed to load: " + ex.Message;
                return;
            }

            CellProperties = result.Cells[0];

            SandboxName = tm1Instance.Sandbox;
            // A sandbox counts as active only when one is set and it is not the default sandbox.
            SandboxActive = !string.IsNullOrEmpty(SandboxName) && SandboxName != Constants.TM1_DEFAULT_SANDBOX;

            if (SandboxActive)
            {
                SandboxValue = FormatValue(CellProperties);

                try
                {
                    // A second query with the extra argument supplies BaseValue, shown alongside
                    // SandboxValue; a failure here only replaces BaseValue with the error text.
                    var baseResult = await tm1Instance.GetCellProperties(MdxExpression, true);

                    if (baseResult != null && baseResult.Cells != null && baseResult.Cells.Length > 0)
                    {
                        BaseValue = FormatValue(baseResult.Cells[0]);
                    }
                }
                catch (Exception ex)
                {
                    AddIn.Error(ex, "Failed to load the base value of the cell at path {0}.", Context.Address);
                    BaseValue = "Failed to load: " + ex.Message;
                }
            }

            // Picklist values returned with the cell are used directly; only when they are missing
            // is a separate picklist query made.
            if (CellProperties.HasPicklist || CellProperties.PicklistExistsFromUpdateable)
            {
                if (CellProperties.PicklistValues != null && CellProperties.PicklistValues.Length > 0)
                {
                    PicklistValues = CellProperties.PicklistValues;
                }
                else
                {
                    try
                    {
                        var picklistResult = await tm1Instance.ExecuteMDXCheckPicklist(MdxExpression);

                        if (picklistResult != null && picklistResult.Cells != null && picklistResult.Cells.Length > 0)
                        {
                            PicklistValues = picklistResult.Cells[0].PicklistValues;
                        }
                    }
                    catch (Exception ex)
                    {
                        AddIn.Error(ex, "Failed to load the picklist values of the cell at path {0}.", Context.Address);
                        PicklistError = "Failed to load: " + ex.Message;
                    }
                }
            }

            if (CellProperties.Annotated)
            {
                try
                {
                    // The annotation request reuses the same instance, cube and member tuple as
                    // the properties query, so it addresses the same cell.
                    var dbFormula = new DBFormula
                    {
                        Instance = tm1InstanceName,
                        Cube = tm1CubeName,
                        Tuple = tm1Members.Cast<IMember>().ToArray()
                    };

                    Annotations = await tm1Instance.GetCellAnnotations(dbFormula);
                }
                catch (Exception ex)
                {
                    AddIn.Error(ex, "Failed to load the annotations of the cell at path {0}.", Context.Address);
                    AnnotationsError = "Failed to load: " + ex.Message;
                }
            }

            // Drillthrough scripts are fetched only when the cell reports both a drillthrough and
            // a link to its scripts.
            if (CellProperties.HasDrillthrough && !string.IsNullOrEmpty(CellProperties.DrillthroughScriptsLink))
            {
                try
                {
                    DrillthroughScripts = await tm1Instance.ExecuteMDXDrillThrough(CellProperties.DrillthroughScriptsLink);
                }
                catch (Exception ex)
                {
                    AddIn.Error(ex, "Failed to load the drillthrough scripts of the cell at path {0}.", Context.Address);
                    DrillthroughError = "Failed to load: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Subset references and unregistered DefineCalc rows are sent as virtual expressions built
        /// from their text; every other row is sent by name, which by this point holds the server's
        /// spelling for resolved indexes and subsets.
        /// </summary>
        private static string MemberExpression(CellAuditMemberRow row)
        {
            if (row.IsSubsetReference)
            {
                return AddIn.VirtualExpressionPrefix + row.VirtualExpressionText;
            }

            if (row.IsUnregisteredDefineCalc)
            {
                return AddIn.VirtualExpressionPrefix + row.DefineCalcExpression;
            }

            return row.Name;
        }

        /// <summary>
        /// Build a query for one cell of the cube: the first member on the columns, the others
        /// in the slicer, with calculated members for custom rollups.
        /// </summary>
        private static string BuildMdxExpression(string cubeName, IList<Member> members)
        {
            // Returns null when the cube name is empty or there are no members, so no query is
            // run.
            if (string.IsNullOrEmpty(cubeName) || members == null || members.Count == 0)
            {
                return null;
            }

            var calculatedMembers = new List<string>();

            foreach (var member in members)
            {
                // Each custom-rollup member needs a calculated-member definition in the WITH
                // clause before it can be referenced in the query body.
                if (member.IsCustomRollup)
                {
                    calculatedMembers.Add("MEMBER " + member.MemberToString() + " AS " + member.VirtualMemberExpression);
                }
            }

            // Two members A and B on cube "Sales" give "SELECT {A} ON 0 FROM [Sales] WHERE (B)".
            var columns = "{" + members[0].MemberToString() + "} ON 0";
            var slicer = string.Empty;

            if (members.Count > 1)
            {
                var others = members.Skip(1).Select(member => member.MemberToString());
                slicer = " WHERE (" + string.Join(", ", others) + ")";
            }

            var with = calculatedMembers.Count > 0 ? "WITH " + string.Join(" ", calculatedMembers) + " " : string.Empty;
            // A closing bracket in the cube name is doubled, so "My]Cube" becomes "[My]]Cube]".
            return with + "SELECT " + columns + " FROM [" + cubeName.Replace("]", "]]") + "]" + slicer;
        }

        /// <summary>
        /// Prefer the formatted value over the raw value.
        /// </summary>
        private static string FormatValue(Cell cell)
        {
            // A null cell gives null, while a cell with no value gives an empty string, so the two
            // cases stay distinguishable.
            if (cell == null)
            {
                return null;
            }

            if (!string.IsNullOrEmpty(cell.FormattedValue))
            {
                return cell.FormattedValue;
            }

            return cell.Value == null ? string.Empty : Convert.ToString(cell.Value);
        }

        /// <summary>
        /// Load the element type, level, index and alias values of a valid member.
        /// </summary>
        public async Task LoadMemberDetailsAsync(CellAuditMemberRow row)
        {
            // The two flags stop repeated or overlapping loads for the same row; a failed load
            // leaves DetailsLoaded false, so it can be retried.
            if (row.DetailsLoaded || row.DetailsLoading)
            {
                return;
            }

            // DEFINE*TT members resolve to a registered formula, and virtual members carry
            // their own definition, so there is no element to examine on the server.
            if (row.DefineCalcExpression != null || row.IsVirtualExpression || row.IsVirtualConsolidation || row.IsSubsetReference || row.IsSubsetName)
            {
                // Marked as loaded so the row is not examined again.
                row.DetailsLoaded = true;
                return;
            }

            // Rows that are invalid, unnamed or have no instance are also marked loaded, without
            // contacting the server.
            if (tm1Instance == null || row.Status != CellAuditMemberStatus.Valid || string.IsNullOrEmpty(row.Name))
            {
                row.DetailsLoaded = true;
                return;
            }

            row.DetailsLoading = true;

            try
            {
                var element = await tm1Instance.GetElementDetails(row.Dimension, row.Hierarchy, row.Name);

                // Single-letter type codes become words, and the level and index are shown as
                // text.
                row.ElementType = NormalizeElementType(element.Type);
                row.ElementLevel = element.Level.ToString();
                row.ElementIndex = element.Index.ToString();

                if (element.Attributes != null && element.Attributes.Count > 0)
                {
                    var aliases = await GetAttributeValuesAsync(row.Dimension, row.Hierarchy, element.Attributes);

                    if (aliases.Count > 0)
                    {
                        // Aliases are joined as "name = value" pairs separated by semicolons, for
                        // example "Code = R1; Label = North".
                        row.AliasesText = string.Join("; ", aliases.Select(kvp => kvp.Key + " = " + kvp.Value));
                    }
                }

                row.DetailsLoaded = true;
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, "Failed to load details of member '{2}' of dimension '{0}' and hierarchy '{1}'.", row.Dimension, row.Hierarchy, row.Name);
                row.DetailsError = "Details could not be loaded: " + ex.Message;
            }
            finally
            {
                // Cleared in finally so that a failed load does not leave the row stuck in the
                // loading state.
                row.DetailsLoading = false;
            }
        }

        /// <summary>
        /// Keep the element's attribute values whose attribute is an alias of the hierarchy.
        /// </summary>
        private async Task<List<KeyValuePair<string, string>>> GetAttributeValuesAsync(string dimension, string hierarchy, Dictionary<string, string> attributeNames)
        {
            // Keeps only the element's attribute values whose name, after whitespace normalization
            // and ignoring case, belongs to an attribute of type Alias on the hierarchy; values of
            // other attributes are dropped.
            var attributes = await GetAttributesAsync(dimension, hierarchy);
            var known = new HashSet<string>(attributes.Where(attribute => string.Equals(attribute.Type, "Alias", StringComparison.OrdinalIgnoreCase)).Select(attribute => MemberHelper.RemoveWhiteSpace(attribute.Name)), StringComparer.OrdinalIgnoreCase);

            return attributeNames.Where(kvp => known.Contains(MemberHelper.RemoveWhiteSpace(kvp.Key))).ToList();
        }

        /// <summary>
        /// Maps the codes N, S and C to words and returns any other code, including null,
        /// unchanged.
        /// </summary>
        private static string NormalizeElementType(string type)
        {
            switch (type)
            {
                case "N":
                    return "Numeric";
                case "S":
                    return "String";
                case "C":
                    return "Consolidated";
                default:
                    return type;
            }
        }
    }
}
