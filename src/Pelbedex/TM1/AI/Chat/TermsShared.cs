// Accessor for the string resource Pelbedex.TM1.AI.Chat.TermsShared; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.AI.Chat
{
    internal static class TermsShared
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.Chat.TermsShared");

        static string Read(string name) => resources.Read(name);

        public static string Bytes => Read(nameof(Bytes));
        public static string OneDecimal => Read(nameof(OneDecimal));
        public static string KibibyteSuffix => Read(nameof(KibibyteSuffix));
        public static string MebibyteSuffix => Read(nameof(MebibyteSuffix));
        public static string ChatAttachmentNotSupported => Read(nameof(ChatAttachmentNotSupported));
        public static string ChatAttachmentLimitOpening => Read(nameof(ChatAttachmentLimitOpening));
        public static string ChatAttachmentLimitClosing => Read(nameof(ChatAttachmentLimitClosing));
        public static string ChatAttachmentCouldNotRead => Read(nameof(ChatAttachmentCouldNotRead));
        public static string ChatAttachmentCouldNotReadRest => Read(nameof(ChatAttachmentCouldNotReadRest));
        public static string ChatAttachmentEmpty => Read(nameof(ChatAttachmentEmpty));
        public static string ChatAttachmentToLarge => Read(nameof(ChatAttachmentToLarge));
        public static string ChatAttachmentToLargeRest => Read(nameof(ChatAttachmentToLargeRest));
        public static string ChatAttachmentProblemSeparator => Read(nameof(ChatAttachmentProblemSeparator));
        public static string Period => Read(nameof(Period));
        public static string Delimiter => Read(nameof(Delimiter));
    }
}
