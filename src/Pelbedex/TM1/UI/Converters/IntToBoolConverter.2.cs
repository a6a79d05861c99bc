using System;
using System.Globalization;
using System.Windows.Data;
using Pelbedex.TM1;

namespace Pelbedex.TM1.UI.Converters
{
    /// <summary>
    /// Converts an int value to a bool value where the bool is true if the int value corresponds to the integer parameter passed in to the converter; false, otherwise. 
    /// </summary>
    public class IntToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Either input missing means the option is not selected, so the binding shows false
            // rather than failing.
            if (value == null || parameter == null) {
                return false;
            }

            // Only a boxed int counts; a long, string or other type yields false even if its value
            // matches.
            int? intValue = value as int?;
            if (!intValue.HasValue) {
                return false;
            }

            int mode;
            // The parameter is usually a string in XAML, so it is parsed rather than cast.
            if (int.TryParse(parameter.ToString(), out mode)) {
                return intValue.Value == mode;
            }

            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || parameter == null) {
                return null;
            }

            int mode;
            // Unchecking returns null, so only the checked option writes its number back to the
            // source.
            if ((bool)value && int.TryParse(parameter.ToString(), out mode)) {
                return mode;
            }

            return null;
        }
    }
}
