// Accessor for the string resource App.FormulaWriteBack.AddInConstants; the resource is not in this repository, so each member returns null.

namespace App.FormulaWriteBack
{
    internal static class AddInConstants
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("App.FormulaWriteBack.AddInConstants");

        static string Read(string name) => resources.Read(name);

        public static string G => Read(nameof(G));
        public static string E => Read(nameof(E));
        public static string e => Read(nameof(e));
        public static string d => Read(nameof(d));
        public static string bxf => Read(nameof(bxf));
        public static string F => Read(nameof(F));
    }
}
