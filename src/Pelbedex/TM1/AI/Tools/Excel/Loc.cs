// Accessor for the string resource Pelbedex.TM1.AI.Tools.Excel.Loc; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.AI.Tools.Excel
{
    internal static class Loc
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.Tools.Excel.Loc");

        static string Read(string name) => resources.Read(name);

        public static string ToolAuditAddTrailsName => Read(nameof(ToolAuditAddTrailsName));
        public static string ToolAuditAddTrailsDescription => Read(nameof(ToolAuditAddTrailsDescription));
        public static string CatWriteFormat => Read(nameof(CatWriteFormat));
        public static string ToolAuditAddTrailsLabel => Read(nameof(ToolAuditAddTrailsLabel));
        public static string ToolAuditDeleteTrailsName => Read(nameof(ToolAuditDeleteTrailsName));
        public static string ToolAuditDeleteTrailsDescription => Read(nameof(ToolAuditDeleteTrailsDescription));
        public static string ToolAuditDeleteTrailsLabel => Read(nameof(ToolAuditDeleteTrailsLabel));
        public static string ToolAuditBestPracticeReviewName => Read(nameof(ToolAuditBestPracticeReviewName));
        public static string ToolAuditBestPracticeReviewDescription => Read(nameof(ToolAuditBestPracticeReviewDescription));
        public static string ToolAuditBestPracticeReviewLabel => Read(nameof(ToolAuditBestPracticeReviewLabel));
        public static string ToolErrorNoActiveWorkbook => Read(nameof(ToolErrorNoActiveWorkbook));
        public static string ToolErrorActiveSheetNotWorksheet => Read(nameof(ToolErrorActiveSheetNotWorksheet));
        public static string ToolAuditAddTrailsSuccessPrefix => Read(nameof(ToolAuditAddTrailsSuccessPrefix));
        public static string ToolAuditAddTrailsSuccessSuffix => Read(nameof(ToolAuditAddTrailsSuccessSuffix));
        public static string ToolErrorPrefix => Read(nameof(ToolErrorPrefix));
        public static string ToolAuditDeleteTrailsSuccessPrefix => Read(nameof(ToolAuditDeleteTrailsSuccessPrefix));
        public static string ToolAuditDeleteTrailsSuccessMiddle => Read(nameof(ToolAuditDeleteTrailsSuccessMiddle));
        public static string ToolAuditDeleteTrailsSuccessSuffix => Read(nameof(ToolAuditDeleteTrailsSuccessSuffix));
        public static string ToolAuditBpReviewDoneWithFindings => Read(nameof(ToolAuditBpReviewDoneWithFindings));
        public static string ToolAuditBpReviewDoneClean => Read(nameof(ToolAuditBpReviewDoneClean));
        public static string ToolConditionalFormatName => Read(nameof(ToolConditionalFormatName));
        public static string ToolConditionalFormatDescription => Read(nameof(ToolConditionalFormatDescription));
        public static string ToolConditionalFormatParams => Read(nameof(ToolConditionalFormatParams));
        public static string ToolConditionalFormatLabel => Read(nameof(ToolConditionalFormatLabel));
        public static string AgentToolParamRange => Read(nameof(AgentToolParamRange));
        public static string ToolParamRules => Read(nameof(ToolParamRules));
        public static string ToolErrorMissingRange => Read(nameof(ToolErrorMissingRange));
        public static string ToolErrorMissingRules => Read(nameof(ToolErrorMissingRules));
        public static string ToolParamReplace => Read(nameof(ToolParamReplace));
        public static string ToolParamOperator => Read(nameof(ToolParamOperator));
        public static string ToolParamValue => Read(nameof(ToolParamValue));
        public static string ToolParamValue2 => Read(nameof(ToolParamValue2));
        public static string ToolParamBackgroundColour => Read(nameof(ToolParamBackgroundColour));
        public static string ToolParamFontColour => Read(nameof(ToolParamFontColour));
        public static string ToolParamFontBold => Read(nameof(ToolParamFontBold));
        public static string ToolErrorConditionalFormatNoRules => Read(nameof(ToolErrorConditionalFormatNoRules));
        public static string ToolConditionalFormatSuccessPrefix => Read(nameof(ToolConditionalFormatSuccessPrefix));
        public static string ToolConditionalFormatSuccessMid => Read(nameof(ToolConditionalFormatSuccessMid));
        public static string ToolParamOpLessThan => Read(nameof(ToolParamOpLessThan));
        public static string ToolParamOpLessThanOrEqual => Read(nameof(ToolParamOpLessThanOrEqual));
        public static string ToolParamOpGreaterThan => Read(nameof(ToolParamOpGreaterThan));
        public static string ToolParamOpGreaterThanOrEqual => Read(nameof(ToolParamOpGreaterThanOrEqual));
        public static string ToolParamOpEqualTo => Read(nameof(ToolParamOpEqualTo));
        public static string ToolParamOpNotEqualTo => Read(nameof(ToolParamOpNotEqualTo));
        public static string ToolParamOpBetween => Read(nameof(ToolParamOpBetween));
        public static string ToolErrorSheetNotFoundPrefix => Read(nameof(ToolErrorSheetNotFoundPrefix));
        public static string ToolWriteSheetNotFoundSuffix => Read(nameof(ToolWriteSheetNotFoundSuffix));
        public static string ToolWriteSheetSeparator => Read(nameof(ToolWriteSheetSeparator));
        public static string ToolErrorUnknownToolPrefix => Read(nameof(ToolErrorUnknownToolPrefix));
    }
}
