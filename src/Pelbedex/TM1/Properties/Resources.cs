// Accessor for the string resource Pelbedex.TM1.Properties.Resources; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.Properties
{
    internal static class Resources
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.Properties.Resources");

        static string Read(string name) => resources.Read(name);

        public static string tool_add_descendants_to_active_form_json => Read(nameof(tool_add_descendants_to_active_form_json));
        public static string tool_add_descendants_to_active_form_description => Read(nameof(tool_add_descendants_to_active_form_description));
        public static string tool_conditional_format_json => Read(nameof(tool_conditional_format_json));
        public static string tool_conditional_format_description => Read(nameof(tool_conditional_format_description));
        public static string ValueItemSourceCell => Read(nameof(ValueItemSourceCell));
        public static string ValueItemBlank => Read(nameof(ValueItemBlank));
        public static string ErrorChooseServer => Read(nameof(ErrorChooseServer));
        public static string ErrorInvalidServerName => Read(nameof(ErrorInvalidServerName));
        public static string ErrorFailedLogginNoDetails => Read(nameof(ErrorFailedLogginNoDetails));
        public static string BucketFilesFolderName => Read(nameof(BucketFilesFolderName));
    }
}
