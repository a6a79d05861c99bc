/*
 * Holds a title and subtitle pair with no behavior.
 */
namespace Addin
{
    internal class PageHeader
    {
        public string Title { get; set; }

        public string Subtitle { get; set; }
    }
}
