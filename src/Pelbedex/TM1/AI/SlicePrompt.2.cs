/*
 * Wraps the given instances text between two fixed localized strings.
 */
namespace Pelbedex.TM1.AI
{
    public static class SlicePrompt
    {
        public static string Build(string instances) => Localization.Messages.Lr() + instances + Localization.Messages.LS();
    }
}
