// Accessor for the string resource Pelbedex.TM1.Constants; the resource is not in this repository, so each member returns null, except the constants whose values the code itself states.

namespace Pelbedex.TM1
{
    internal static class Constants
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.Constants");

        static string Read(string name) => resources.Read(name);

        public static string BestPracticeCheckHighlightBackgroundColour => Read(nameof(BestPracticeCheckHighlightBackgroundColour));
        public static string BestPracticeCheckHighlightFontColour => Read(nameof(BestPracticeCheckHighlightFontColour));
        public static string PIVOT_DITO_SUBSET_ROWS => Read(nameof(PIVOT_DITO_SUBSET_ROWS));
        public static string PIVOT_DITO_DATA_RANGE => Read(nameof(PIVOT_DITO_DATA_RANGE));
        public static string PIVOT_REPORT_ROWS => Read(nameof(PIVOT_REPORT_ROWS));
        public static string PIVOT_REPORT_COLS => Read(nameof(PIVOT_REPORT_COLS));
        public static string PIVOT_REPORT_RANGES => Read(nameof(PIVOT_REPORT_RANGES));
        public static string EMPTY => Read(nameof(EMPTY));
        public static string NULL => Read(nameof(NULL));
        public const string COLON = ":";
        public const string EQUAL = "=";
        public const string OPEN_PARENTHESIS = "(";
        public static string MESSAGE_UDF_PARAMETERS_ELEMENT => Read(nameof(MESSAGE_UDF_PARAMETERS_ELEMENT));
        public static string MESSAGE_UDF_PARAMETERS_ATTRIBUTE => Read(nameof(MESSAGE_UDF_PARAMETERS_ATTRIBUTE));
        public static string MESSAGE_UDF_PARAMETERS_SUBSET => Read(nameof(MESSAGE_UDF_PARAMETERS_SUBSET));
        public static string MESSAGE_UDF_PARAMETERS_RANGE => Read(nameof(MESSAGE_UDF_PARAMETERS_RANGE));
        public static string STRING_QUOTE => Read(nameof(STRING_QUOTE));
        public static string CURRENT_INSTANCE_LITERAL => Read(nameof(CURRENT_INSTANCE_LITERAL));
        public const string DOT = ".";
        public static string TM1_DEFAULT_SANDBOX => Read(nameof(TM1_DEFAULT_SANDBOX));
        public static string VIEW_ZERO => Read(nameof(VIEW_ZERO));
        public static string REPLACE => Read(nameof(REPLACE));
        public static string PLUS => Read(nameof(PLUS));
        public static string ALL_LEAF => Read(nameof(ALL_LEAF));
        public static string LEFT => Read(nameof(LEFT));
        public static string RIGHT => Read(nameof(RIGHT));
        public static string UP => Read(nameof(UP));
        public static string DOWN => Read(nameof(DOWN));
        public static string TABLE => Read(nameof(TABLE));
        public static string EXPLODE => Read(nameof(EXPLODE));
    }
}
