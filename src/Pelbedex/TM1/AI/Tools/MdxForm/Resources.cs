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
    }
}
