namespace Pelbedex.TM1.AI.Tools.Slice
{
    public static partial class ResolveElementTool
    {
        // Keys of the ambiguity answer AfColumnHelper builds for the model.
        internal const string K_ELEMENT = "element";
        internal const string K_CAPTION = "caption";
        internal const string K_SCORE = "score";
        internal const string K_REASON = "reason";
        internal const string K_STATUS = "status";
        internal const string STATUS_AMBIGUOUS = "ambiguous";
        internal const string K_DIMENSION = "dimension";
        internal const string K_REQUEST = "request";
        internal const string K_CANDIDATES = "candidates";
        internal const string K_INSTRUCTIONS = "instructions";
    }
}
