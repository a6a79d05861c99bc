/*
 * Holds static strings shared across the add-in. They include the log folder and file names that
 * LoggingSetup joins into the log path, and plain setting names such as EnableBulk,
 * EnablePulseLogging and TM1ServerName. A further block of texts comes from Localization.Messages
 * calls that run when Labels is first touched. The fields are public static and not readonly, so
 * any code can reassign one, and every later reader then sees the new value.
 */
namespace Addin
{
    static class Labels
    {
        /// <summary>
        /// Off is 0 and On is 1 by default enum numbering.
        /// </summary>
        public enum PulseToggle { Off, On };
        /// <summary>
        /// Numbering starts at 2, so casting 0 or 1 to LogDetail gives a value with no name.
        /// </summary>
        public enum LogDetail { Standard = 2, Verbose = 3 };
        public static string Text01 = string.Empty;
        public static string Text02 = "retry";
        /// <summary>
        /// LoggingSetup builds the log path from APPDATA, this folder and LogFileName, for example
        /// %APPDATA%\TM1.AddIn.v6\addin.log.
        /// </summary>
        public static string LogFolderName = "TM1.AddIn.v6";
        public static string LogFileName = "addin.log";
        public static string Text05 = "ExcelFunctions";
        public static string Text06 = "RPAFunctions";
        public static string Text07 = "General";
        public static string Text08 = "TriggerPulse";
        public static string Text09 = "NoUserDefinedPSV";
        public static string Text10 = "TM1ServerName";
        /// <summary>
        /// Text11 to Text13 each call the same Localization.Messages method, once per field, during
        /// static initialization.
        /// </summary>
        public static string Text11 = Localization.Messages.Bj();
        public static string Text12 = Localization.Messages.Bj();
        public static string Text13 = Localization.Messages.Bj();
        public static string Text14 = "UseExcelCalcForServerCalc";
        public static string Text15 = "EnableBulk";
        public static string Text16 = "BulkMinimum";
        public static string Text17 = "EnablePulseLogging";
        public static string Text18 = "TM1ServerExplorerVisible";
        public static string Text19 = "EnableDrillThrough";
        public static string Text20 = "CellPutNSlowestMachines";
        public static string Text21 = "MaxDrillthroughRows";
        public static string Text22 = "DimensionPickExpandHierarchies";
        public static string Text23 = "HideDimensionEditorElementMenu";
        public static string Text24 = "AttributeReloadFrequency_ms";
        public static string Text25 = "DefaultExecuteMode";
        public static string Text26 = "MaxExecutionComparisonNumberOfCells";
        public static string Text27 = "RPADirectory";
        public static string Text28 = "LibreOfficeDirectory";
        public static string Text29 = "PowerShellDirectory";
        public static string Text30 = "EnableWorkbookEvents";
        public static string Text31 = "EnableSheetActivateEvent";
        public static string Text32 = "EnableSheetCalculateEvent";
        /// <summary>
        /// Static field initializers run in declaration order on first use of Labels. An exception
        /// from any of these calls surfaces as a TypeInitializationException, which leaves the
        /// whole class unusable.
        /// </summary>
        public static string Text33 = Localization.Messages.Jk();
        public static string Text34 = Localization.Messages.iy();
        public static string Text35 = Localization.Messages.Na();
        public static string Text36 = Localization.Messages.NB();
        public static string Text37 = Localization.Messages.Nb();
        public static string Text38 = Localization.Messages.NC();
        public static string Text39 = Localization.Messages.Nc();
        public static string Text40 = Localization.Messages.ND();
        public static string Text41 = Localization.Messages.Nd();
        public static string Text42 = Localization.Messages.NE();
    }
}
