// Accessor for the string resource Pelbedex.TM1.AI.Resources.Lang.Consts; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.AI.Resources.Lang
{
    internal static class Consts
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.Resources.Lang.Consts");

        static string Read(string name) => resources.Read(name);

        public static string TOOL_RESOLVE_ELEMENT_NAME => Read(nameof(TOOL_RESOLVE_ELEMENT_NAME));
        public static string TOOL_RESOLVE_ELEMENT_DESCRIPTION => Read(nameof(TOOL_RESOLVE_ELEMENT_DESCRIPTION));
        public static string TOOL_RESOLVE_ELEMENT_PARAMETERS => Read(nameof(TOOL_RESOLVE_ELEMENT_PARAMETERS));
        public static string TOOL_CATEGORY_DISCOVERY => Read(nameof(TOOL_CATEGORY_DISCOVERY));
        public static string TOOL_RESOLVE_ELEMENT_HUMAN_LABEL => Read(nameof(TOOL_RESOLVE_ELEMENT_HUMAN_LABEL));
        public static string TOOL_RESOLVE_ARG_TEXT => Read(nameof(TOOL_RESOLVE_ARG_TEXT));
        public static string TOOL_ARG_INSTANCE => Read(nameof(TOOL_ARG_INSTANCE));
        public static string TOOL_RESOLVE_ARG_DIMENSION => Read(nameof(TOOL_RESOLVE_ARG_DIMENSION));
        public static string TOOL_RESOLVE_ARG_HIERARCHY => Read(nameof(TOOL_RESOLVE_ARG_HIERARCHY));
        public static string RESOLVE_TARGET_SOURCE_COLUMNS => Read(nameof(RESOLVE_TARGET_SOURCE_COLUMNS));
        public static string RESOLVE_TARGET_SOURCE_ROWS => Read(nameof(RESOLVE_TARGET_SOURCE_ROWS));
        public static string RESOLVE_TARGET_SOURCE_EXPLICIT => Read(nameof(RESOLVE_TARGET_SOURCE_EXPLICIT));
        public static string TOOL_RESOLVE_RESUL_TARGETS => Read(nameof(TOOL_RESOLVE_RESUL_TARGETS));
        public static string RESOLVE_TARGET_JSON_FIELD_SOURCE => Read(nameof(RESOLVE_TARGET_JSON_FIELD_SOURCE));
        public static string RESOLVE_TARGET_JSON_FIELD_SIBLINGS_COUNT => Read(nameof(RESOLVE_TARGET_JSON_FIELD_SIBLINGS_COUNT));
        public static string TOOL_RESOLVE_ARG_CANDIDATES => Read(nameof(TOOL_RESOLVE_ARG_CANDIDATES));
        public static string TOOL_RESOLVE_RESUL_ELEMENT => Read(nameof(TOOL_RESOLVE_RESUL_ELEMENT));
        public static string TOOL_RESOLVE_RESUL_CAPTION => Read(nameof(TOOL_RESOLVE_RESUL_CAPTION));
        public static string TOOL_RESOLVE_RESUL_SCORE => Read(nameof(TOOL_RESOLVE_RESUL_SCORE));
        public static string TOOL_RESOLVE_RESUL_REASON => Read(nameof(TOOL_RESOLVE_RESUL_REASON));
        public static string TOOL_RESOLVE_ARD_AUTO_PICK => Read(nameof(TOOL_RESOLVE_ARD_AUTO_PICK));
        public static string COLON => Read(nameof(COLON));
    }
}
