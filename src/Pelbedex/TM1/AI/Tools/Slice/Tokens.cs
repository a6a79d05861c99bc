// Accessor for the string resource Pelbedex.TM1.AI.Tools.Slice.Tokens; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.AI.Tools.Slice
{
    internal static class Tokens
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.Tools.Slice.Tokens");

        static string Read(string name) => resources.Read(name);

        public static string af_add_descendants_parameters => Read(nameof(af_add_descendants_parameters));
        public static string af_add_descendants => Read(nameof(af_add_descendants));
        public static string af_add_descendants_description => Read(nameof(af_add_descendants_description));
        public static string TM1_slices => Read(nameof(TM1_slices));
        public static string af_add_descendants_HumanLabel => Read(nameof(af_add_descendants_HumanLabel));
        public static string parent_element => Read(nameof(parent_element));
        public static string af_add_descendants_error_parent => Read(nameof(af_add_descendants_error_parent));
        public static string tool_snapshot_error => Read(nameof(tool_snapshot_error));
        public static string tool_no_row_dim => Read(nameof(tool_no_row_dim));
        public static string af_row_no_header => Read(nameof(af_row_no_header));
        public static string tool_instance_not_found => Read(nameof(tool_instance_not_found));
        public static string tool_select_instance => Read(nameof(tool_select_instance));
        public static string af_add_descendants_could_not => Read(nameof(af_add_descendants_could_not));
        public static string af_add_descendants_in => Read(nameof(af_add_descendants_in));
        public static string af_add_descendants_children => Read(nameof(af_add_descendants_children));
        public static string af_empty => Read(nameof(af_empty));
        public static string tool_not_on_axis => Read(nameof(tool_not_on_axis));
        public static string af_add_descendants_expand_fail => Read(nameof(af_add_descendants_expand_fail));
        public static string af_add_descendants_drill => Read(nameof(af_add_descendants_drill));
        public static string af_add_descendants_inserted => Read(nameof(af_add_descendants_inserted));
        public static string af_add_descendants_as_children_of => Read(nameof(af_add_descendants_as_children_of));
    }
}
