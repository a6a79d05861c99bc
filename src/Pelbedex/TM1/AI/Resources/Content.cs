// Accessor for the string resource Pelbedex.TM1.AI.Resources.Content; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.AI.Resources
{
    internal static class Content
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.Resources.Content");

        static string Read(string name) => resources.Read(name);

        public static string slice_resolve_reason_name => Read(nameof(slice_resolve_reason_name));
        public static string model_placeholder_description => Read(nameof(model_placeholder_description));
        public static string slice_resolve_reason_attr_sep => Read(nameof(slice_resolve_reason_attr_sep));
        public static string slice_resolve_reason_exact => Read(nameof(slice_resolve_reason_exact));
        public static string slice_resolve_reason_prefix => Read(nameof(slice_resolve_reason_prefix));
        public static string slice_resolve_reason_contains_b => Read(nameof(slice_resolve_reason_contains_b));
        public static string slice_resolve_reason_contains => Read(nameof(slice_resolve_reason_contains));
        public static string slice_resolve_reason_fuzzy => Read(nameof(slice_resolve_reason_fuzzy));
    }
}
