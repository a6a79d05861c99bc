/*
 * Small shared helpers of the add-in: Excel's events on and off around the add-in's own edits, a
 * number test for typed text, environment variables and the space-free lower-case form of names.
 */
using System;
using System.Globalization;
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
    }
}
