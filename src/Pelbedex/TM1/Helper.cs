/*
 * Small shared helpers of the add-in: Excel's events on and off around the add-in's own edits, a
 * number test for typed text, environment variables and the space-free lower-case form of names.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Interop;
using System.Windows.Media;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;

namespace Pelbedex.TM1
{
    public static class Helper
    {
        public static void DisableExcelEvents(this Application app)
        {
            app.EnableEvents = false;
            app.ScreenUpdating = false;
        }

        public static void EnableExcelEvents(this Application app)
        {
            EnableExcelEvents(app, true);
        }

        public static void EnableExcelEvents(this Application app, bool screenUpdating)
        {
            app.EnableEvents = true;
            app.ScreenUpdating = screenUpdating;
        }

        public static bool IsNumeric(this string text)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out _);
        }

        public static string GetEnvironmentVariable(string name)
        {
            return Environment.GetEnvironmentVariable(name);
        }

        public static string ToLowerAndRemoveSpaces(string text)
        {
            return text?.Replace(" ", "").ToLowerInvariant();
        }

        /// <summary>The column letters of a 1-based column number: 1 is A, 27 is AA.</summary>
        public static string NumberToColumnLetter(int column)
        {
            string letters = "";
            for (; column > 0; column = (column - 1) / 26)
                letters = (char)('A' + (column - 1) % 26) + letters;
            return letters;
        }

        /// <summary>Runs the function on Excel's macro queue; the task ends with its result or its exception.</summary>
        public static Task<T> RunAsMacro<T>(Func<T> function)
        {
            var tcs = new TaskCompletionSource<T>();
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try { tcs.SetResult(function()); }
                catch (Exception ex) { tcs.SetException(ex); }
            });
            return tcs.Task;
        }

        /// <summary>Draws the window without the graphics card. The window comes as object: no WPF type in Helper's signatures, which the start loads.</summary>
        public static void EnableSoftwareRendering(object window)
        {
            if (System.Windows.PresentationSource.FromVisual((Visual)window) is HwndSource source)
                source.CompositionTarget.RenderMode = RenderMode.SoftwareOnly;
        }

        /// <summary>The action buttons of the sheet: the JSON list kept in its custom property (the name the button migrator writes it under).</summary>
        public static System.Collections.Generic.List<Button.TM1Action> GetTM1Actions(Worksheet worksheet)
        {
            foreach (CustomProperty property in worksheet.CustomProperties)
            {
                if (property.Name == Localization.Messages.fd())
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<Button.TM1Action>>((string)property.Value);
            }
            return new System.Collections.Generic.List<Button.TM1Action>();
        }

        /// <summary>A copy of the object that shares nothing with it (through JSON).</summary>
        public static T DeepCopy<T>(T value)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(Newtonsoft.Json.JsonConvert.SerializeObject(value));
        }

        /// <summary>The value of a cell reference such as Sheet1!A1; text that is no reference comes back as it is.</summary>
        public static string EvaluateExcelReference(string text)
        {
            object value = ((Application)ExcelDnaUtil.Application).Evaluate(text);
            return value is string || value is double ? Convert.ToString(value, CultureInfo.InvariantCulture) : text;
        }
    }
}
