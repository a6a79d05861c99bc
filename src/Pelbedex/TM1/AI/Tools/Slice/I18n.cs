// Accessor for the string resource Pelbedex.TM1.AI.Tools.Slice.I18n; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.AI.Tools.Slice
{
    internal static class I18n
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.Tools.Slice.I18n");

        static string Read(string name) => resources.Read(name);

        public static string ToolGetActiveFormStructure => Read(nameof(ToolGetActiveFormStructure));
        public static string ToolGetActiveFormStructureDesc => Read(nameof(ToolGetActiveFormStructureDesc));
        public static string ToolGetActiveFormStructureParams => Read(nameof(ToolGetActiveFormStructureParams));
        public static string LabelCatActiveForm => Read(nameof(LabelCatActiveForm));
        public static string ToolGetActiveFormStructureLabel => Read(nameof(ToolGetActiveFormStructureLabel));
        public static string AfErrNoActiveForm => Read(nameof(AfErrNoActiveForm));
        public static string AfJsonInstance => Read(nameof(AfJsonInstance));
        public static string AfJsonCube => Read(nameof(AfJsonCube));
        public static string AfJsonTitles => Read(nameof(AfJsonTitles));
        public static string AfJsonDimension => Read(nameof(AfJsonDimension));
        public static string AfJsonHierarchy => Read(nameof(AfJsonHierarchy));
        public static string AfJsonElement => Read(nameof(AfJsonElement));
        public static string AfJsonColumnAxis => Read(nameof(AfJsonColumnAxis));
        public static string AfJsonRowAxis => Read(nameof(AfJsonRowAxis));
        public static string AfJsonDataRange => Read(nameof(AfJsonDataRange));
        public static string ValidateErrExecException => Read(nameof(ValidateErrExecException));
        public static string AfJsonHierarchies => Read(nameof(AfJsonHierarchies));
        public static string AfJsonTuples => Read(nameof(AfJsonTuples));
        public static string AfJsonTuplesTruncated => Read(nameof(AfJsonTuplesTruncated));
        public static string AfStructHdr => Read(nameof(AfStructHdr));
        public static string AfStructCube => Read(nameof(AfStructCube));
        public static string EmptyValue => Read(nameof(EmptyValue));
        public static string AfStructInstance => Read(nameof(AfStructInstance));
        public static string GreaterThan => Read(nameof(GreaterThan));
        public static string AfStructSelectorRow => Read(nameof(AfStructSelectorRow));
        public static string AfStructRowAxis => Read(nameof(AfStructRowAxis));
        public static string AfStructSelectorValues => Read(nameof(AfStructSelectorValues));
        public static string AfStructValueSep => Read(nameof(AfStructValueSep));
        public static string AfStructValuesTruncated => Read(nameof(AfStructValuesTruncated));
        public static string AfStructYAxis => Read(nameof(AfStructYAxis));
        public static string AfStructAxes => Read(nameof(AfStructAxes));
        public static string AfStructHierarchy => Read(nameof(AfStructHierarchy));
        public static string AfStructElementEq => Read(nameof(AfStructElementEq));
    }
}
