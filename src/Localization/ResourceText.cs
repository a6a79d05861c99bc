using System.Resources;

namespace Localization
{
    /// <summary>
    /// Reads the texts of one string resource of the add-in by name. The resources are not in this
    /// repository, so each text reads as null.
    /// </summary>
    internal sealed class ResourceText
    {
        private readonly ResourceManager resources;

        public ResourceText(string resourceName)
        {
            resources = new ResourceManager(resourceName, typeof(ResourceText).Assembly);
        }

        public string Read(string name)
        {
            try { return resources.GetString(name); }
            catch (MissingManifestResourceException) { return null; }
        }
    }
}
