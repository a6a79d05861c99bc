// Accessor for the string resource Pelbedex.TM1.AI.Tools.MdxForm.Resources; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.AI.Tools.MdxForm
{
    internal static class Resources
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.Tools.MdxForm.Resources");

        static string Read(string name) => resources.Read(name);

        public static string CELLSET_CREATE => Read(nameof(CELLSET_CREATE));
        public static string EMPTY_THREAD_SANDED_ID => Read(nameof(EMPTY_THREAD_SANDED_ID));
        public static string SANDBOX_HEADER_TM1 => Read(nameof(SANDBOX_HEADER_TM1));
        public static string POST_DATA => Read(nameof(POST_DATA));
        public static string MDX => Read(nameof(MDX));
        public static string MDX_SET_EXPRESSION_OPEN_BRACKET => Read(nameof(MDX_SET_EXPRESSION_OPEN_BRACKET));
        public static string MDX_SET_EXPRESSION_CLOSED_BRACKET => Read(nameof(MDX_SET_EXPRESSION_CLOSED_BRACKET));
        public static string ORDER_ASC => Read(nameof(ORDER_ASC));
        public static string MDX_SET_EXPRESSION_COLON => Read(nameof(MDX_SET_EXPRESSION_COLON));
        public static string MDX_SET_CONTAINS_PREFIX => Read(nameof(MDX_SET_CONTAINS_PREFIX));
        public static string MDX_SET_CONTAINS_SEPARATOR => Read(nameof(MDX_SET_CONTAINS_SEPARATOR));
        public static string UsageCodeSetExpression => Read(nameof(UsageCodeSetExpression));
        public static string TOOL_BUILD_NAME => Read(nameof(TOOL_BUILD_NAME));
        public static string TOOL_BUILD_DESCRIPTION => Read(nameof(TOOL_BUILD_DESCRIPTION));
        public static string TOOL_BUILD_SCHEMA => Read(nameof(TOOL_BUILD_SCHEMA));
        public static string TOOL_OPTIONS_NAME => Read(nameof(TOOL_OPTIONS_NAME));
        public static string TOOL_OPTIONS_DESCRIPTION => Read(nameof(TOOL_OPTIONS_DESCRIPTION));
        public static string TOOL_OPTIONS_SCHEMA => Read(nameof(TOOL_OPTIONS_SCHEMA));
        public static string TOOL_CHECK_NAME => Read(nameof(TOOL_CHECK_NAME));
        public static string TOOL_CHECK_DESCRIPTION => Read(nameof(TOOL_CHECK_DESCRIPTION));
        public static string TOOL_CHECK_SCHEMA => Read(nameof(TOOL_CHECK_SCHEMA));
        public static string TOOL_INSPECT_NAME => Read(nameof(TOOL_INSPECT_NAME));
        public static string TOOL_INSPECT_DESCRIPTION => Read(nameof(TOOL_INSPECT_DESCRIPTION));
        public static string TOOL_INSPECT_SCHEMA => Read(nameof(TOOL_INSPECT_SCHEMA));
        public static string TOOL_UNDO_NAME => Read(nameof(TOOL_UNDO_NAME));
        public static string TOOL_UNDO_DESCRIPTION => Read(nameof(TOOL_UNDO_DESCRIPTION));
        public static string TOOL_UNDO_SCHEMA => Read(nameof(TOOL_UNDO_SCHEMA));
        public static string TOOL_QUERY_NAME => Read(nameof(TOOL_QUERY_NAME));
        public static string TOOL_QUERY_DESCRIPTION => Read(nameof(TOOL_QUERY_DESCRIPTION));
        public static string TOOL_QUERY_SCHEMA => Read(nameof(TOOL_QUERY_SCHEMA));
        public static string TOOL_SET_NAME => Read(nameof(TOOL_SET_NAME));
        public static string TOOL_SET_DESCRIPTION => Read(nameof(TOOL_SET_DESCRIPTION));
        public static string TOOL_SET_SCHEMA => Read(nameof(TOOL_SET_SCHEMA));
        public static string TOOL_ADD_NAME => Read(nameof(TOOL_ADD_NAME));
        public static string TOOL_ADD_DESCRIPTION => Read(nameof(TOOL_ADD_DESCRIPTION));
        public static string TOOL_ADD_SCHEMA => Read(nameof(TOOL_ADD_SCHEMA));
        public static string TOOL_REMOVE_NAME => Read(nameof(TOOL_REMOVE_NAME));
        public static string TOOL_REMOVE_DESCRIPTION => Read(nameof(TOOL_REMOVE_DESCRIPTION));
        public static string TOOL_REMOVE_SCHEMA => Read(nameof(TOOL_REMOVE_SCHEMA));
        public static string TOOL_FILTER_NAME => Read(nameof(TOOL_FILTER_NAME));
        public static string TOOL_FILTER_DESCRIPTION => Read(nameof(TOOL_FILTER_DESCRIPTION));
        public static string TOOL_FILTER_SCHEMA => Read(nameof(TOOL_FILTER_SCHEMA));
        public static string TOOL_TITLE_NAME => Read(nameof(TOOL_TITLE_NAME));
        public static string TOOL_TITLE_DESCRIPTION => Read(nameof(TOOL_TITLE_DESCRIPTION));
        public static string TOOL_TITLE_SCHEMA => Read(nameof(TOOL_TITLE_SCHEMA));
        public static string TOOL_LAYOUT_NAME => Read(nameof(TOOL_LAYOUT_NAME));
        public static string TOOL_LAYOUT_DESCRIPTION => Read(nameof(TOOL_LAYOUT_DESCRIPTION));
        public static string TOOL_LAYOUT_SCHEMA => Read(nameof(TOOL_LAYOUT_SCHEMA));
        public static string FIRST_MEMBER => Read(nameof(FIRST_MEMBER));
        public static string MARKER_BETWEEN => Read(nameof(MARKER_BETWEEN));
        public static string MARKER_AFTER_OPEN => Read(nameof(MARKER_AFTER_OPEN));
        public static string MARKER_AFTER_CLOSE => Read(nameof(MARKER_AFTER_CLOSE));
        public static string MARKER_BEFORE_OPEN => Read(nameof(MARKER_BEFORE_OPEN));
        public static string MARKER_BEFORE_CLOSE => Read(nameof(MARKER_BEFORE_CLOSE));
        public static string MARKER_FIRST => Read(nameof(MARKER_FIRST));
    }
}
