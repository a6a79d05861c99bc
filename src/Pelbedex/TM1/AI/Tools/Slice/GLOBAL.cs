// Accessor for the string resource Pelbedex.TM1.AI.Tools.Slice.GLOBAL; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.AI.Tools.Slice
{
    internal static class GLOBAL
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.Tools.Slice.GLOBAL");

        static string Read(string name) => resources.Read(name);

        public static string toolInsertName => Read(nameof(toolInsertName));
        public static string resAfInsertDesc => Read(nameof(resAfInsertDesc));
        public static string catSlice => Read(nameof(catSlice));
        public static string catSliceStructure => Read(nameof(catSliceStructure));
        public static string toolInsertSubsetName => Read(nameof(toolInsertSubsetName));
        public static string toolDeleteName => Read(nameof(toolDeleteName));
        public static string resAfDeleteDesc => Read(nameof(resAfDeleteDesc));
        public static string catSliceStructureDelete => Read(nameof(catSliceStructureDelete));
        public static string toolDeleteSubsetName => Read(nameof(toolDeleteSubsetName));
        public static string aiAxisParamSchema => Read(nameof(aiAxisParamSchema));
        public static string resErrPrefix => Read(nameof(resErrPrefix));
        public static string resErrUnableDetermineTargetContext => Read(nameof(resErrUnableDetermineTargetContext));
        public static string resErrInstanceNotOpenPrefix => Read(nameof(resErrInstanceNotOpenPrefix));
        public static string resErrInstanceNotOpenSuffix => Read(nameof(resErrInstanceNotOpenSuffix));
        public static string resAfProbedColDimPrefix => Read(nameof(resAfProbedColDimPrefix));
        public static string resAfProbedSuffix => Read(nameof(resAfProbedSuffix));
        public static string resAfProbedRowDimPrefix => Read(nameof(resAfProbedRowDimPrefix));
        public static string resAfNotFoundPrefix => Read(nameof(resAfNotFoundPrefix));
        public static string resAfNotFoundInfix => Read(nameof(resAfNotFoundInfix));
        public static string resAfProbedJoin => Read(nameof(resAfProbedJoin));
        public static string resAfProbedEnd => Read(nameof(resAfProbedEnd));
        public static string resEmpty => Read(nameof(resEmpty));
        public static string tomlToolSchemaElementKey => Read(nameof(tomlToolSchemaElementKey));
        public static string resErrMissingElementWizard => Read(nameof(resErrMissingElementWizard));
        public static string resAfExistsPrefix => Read(nameof(resAfExistsPrefix));
        public static string resAfExistsAtColumn => Read(nameof(resAfExistsAtColumn));
        public static string resAfExistsMember => Read(nameof(resAfExistsMember));
        public static string resAfExistsSuffix => Read(nameof(resAfExistsSuffix));
        public static string resAfInsertColumnDebug => Read(nameof(resAfInsertColumnDebug));
        public static string resAfBadColumnPrefix => Read(nameof(resAfBadColumnPrefix));
        public static string resAfBadColumnInfix => Read(nameof(resAfBadColumnInfix));
        public static string resAfBadSuffix => Read(nameof(resAfBadSuffix));
        public static string xlPostCopyMethod => Read(nameof(xlPostCopyMethod));
        public static string resAfAppended => Read(nameof(resAfAppended));
        public static string resAfInserted => Read(nameof(resAfInserted));
        public static string resAfResultLabelPrefix => Read(nameof(resAfResultLabelPrefix));
        public static string resAfResultElementInfix => Read(nameof(resAfResultElementInfix));
        public static string resAfResultDimensionInfix => Read(nameof(resAfResultDimensionInfix));
        public static string resAfResultColumnInfix => Read(nameof(resAfResultColumnInfix));
        public static string resAfResultEnd => Read(nameof(resAfResultEnd));
        public static string resAfNotOnAxisPrefix => Read(nameof(resAfNotOnAxisPrefix));
        public static string resAfNotOnColumnAxisSuffix => Read(nameof(resAfNotOnColumnAxisSuffix));
        public static string resAfDeleted => Read(nameof(resAfDeleted));
        public static string resAfDeletedColumnInfix => Read(nameof(resAfDeletedColumnInfix));
        public static string resAfDeletedColumnEnd => Read(nameof(resAfDeletedColumnEnd));
        public static string resAfExistsAtRow => Read(nameof(resAfExistsAtRow));
        public static string resAfInsertRowDebug => Read(nameof(resAfInsertRowDebug));
        public static string resAfBadRowPrefix => Read(nameof(resAfBadRowPrefix));
        public static string resAfBadRowInfix => Read(nameof(resAfBadRowInfix));
        public static string resAfRowInserted => Read(nameof(resAfRowInserted));
        public static string resAfRowResultElementInfix => Read(nameof(resAfRowResultElementInfix));
        public static string resAfResultRowInfix => Read(nameof(resAfResultRowInfix));
        public static string resAfRowInsertedEnd => Read(nameof(resAfRowInsertedEnd));
        public static string resAfNotOnRowAxisSuffix => Read(nameof(resAfNotOnRowAxisSuffix));
        public static string resAfRowDeletedEnd => Read(nameof(resAfRowDeletedEnd));
        public static string resAfAxisEditFailedLog => Read(nameof(resAfAxisEditFailedLog));
        public static string resAfErrNeedle => Read(nameof(resAfErrNeedle));
        public static string resAfErrNeedleMessage => Read(nameof(resAfErrNeedleMessage));
    }
}
