// Accessor for the string resource Pelbedex.TM1.AI.Chat.LlmClient.ChatFileSupport; the resource is not in this repository, so each member returns null, except the constants whose values the code itself states.

namespace Pelbedex.TM1.AI.Chat.LlmClient
{
    internal static class ChatFileSupport
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.Chat.LlmClient.ChatFileSupport");

        static string Read(string name) => resources.Read(name);

        public const string Xlsx = ".xlsx";
        public const string Xlsm = ".xlsm";
        public const string Csv = ".csv";
        public const string Txt = ".txt";
        public static string XlsxContentType => Read(nameof(XlsxContentType));
        public static string XlsmContentType => Read(nameof(XlsmContentType));
        public static string CsvContentType => Read(nameof(CsvContentType));
        public static string TxtContentType => Read(nameof(TxtContentType));
        public static string BinaryContentType => Read(nameof(BinaryContentType));
    }
}
