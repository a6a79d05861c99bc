// Accessor for the string resource Pelbedex.TM1.AI.Tools.Slice.Aa; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.AI.Tools.Slice
{
    internal static class Aa
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.Tools.Slice.Aa");

        static string Read(string name) => resources.Read(name);

        public static string catalog_cubes => Read(nameof(catalog_cubes));
        public static string cubes_desc => Read(nameof(cubes_desc));
        public static string cubes_schema_json => Read(nameof(cubes_schema_json));
        public static string category_catalog => Read(nameof(category_catalog));
        public static string HumanLabel_List_cubes => Read(nameof(HumanLabel_List_cubes));
        public static string catalog_views => Read(nameof(catalog_views));
        public static string views_desc => Read(nameof(views_desc));
        public static string views_schema_json => Read(nameof(views_schema_json));
        public static string HumanLabel_List_views => Read(nameof(HumanLabel_List_views));
        public static string catalog_processes => Read(nameof(catalog_processes));
        public static string processes_desc => Read(nameof(processes_desc));
        public static string processes_schema_json => Read(nameof(processes_schema_json));
        public static string HumanLabel_List_processes => Read(nameof(HumanLabel_List_processes));
        public static string catalog_dimensions => Read(nameof(catalog_dimensions));
        public static string dimensions_desc => Read(nameof(dimensions_desc));
        public static string dimensions_schema_json => Read(nameof(dimensions_schema_json));
        public static string HumanLabel_Get_cube_dimensions => Read(nameof(HumanLabel_Get_cube_dimensions));
        public static string catalog_hierarchy_elements => Read(nameof(catalog_hierarchy_elements));
        public static string hierarchy_desc => Read(nameof(hierarchy_desc));
        public static string hierarchy_schema_json => Read(nameof(hierarchy_schema_json));
        public static string HumanLabel_Get_dimension_elements => Read(nameof(HumanLabel_Get_dimension_elements));
        public static string param_instance => Read(nameof(param_instance));
        public static string err_instance_none_connected => Read(nameof(err_instance_none_connected));
        public static string param_name_contains => Read(nameof(param_name_contains));
        public static string err_catalog_request_failed => Read(nameof(err_catalog_request_failed));
        public static string tag_count => Read(nameof(tag_count));
        public static string tag_truncated => Read(nameof(tag_truncated));
        public static string tag_cubes => Read(nameof(tag_cubes));
        public static string param_cube => Read(nameof(param_cube));
        public static string err_param_cube_required => Read(nameof(err_param_cube_required));
        public static string tag_private_views => Read(nameof(tag_private_views));
        public static string tag_public_views => Read(nameof(tag_public_views));
        public static string tag_process_name => Read(nameof(tag_process_name));
        public static string tag_dimensions => Read(nameof(tag_dimensions));
        public static string param_dimension => Read(nameof(param_dimension));
        public static string err_param_dimension_required => Read(nameof(err_param_dimension_required));
        public static string param_hierarchy => Read(nameof(param_hierarchy));
        public static string tag_elements => Read(nameof(tag_elements));
        public static string tag_name => Read(nameof(tag_name));
        public static string tag_type => Read(nameof(tag_type));
        public static string tag_attributes => Read(nameof(tag_attributes));
    }
}
