/*
 * Returns the instances text wrapped between the localized slice prompt prefix and suffix.
 */
namespace Pelbedex.TM1.AI
{
    public static class SlicePrompt
    {
        public static string Build(string instances)
        {
            return Localization.Messages.SlicePromptPrefix() + instances + Localization.Messages.SlicePromptSuffix();
        }
    }
}
