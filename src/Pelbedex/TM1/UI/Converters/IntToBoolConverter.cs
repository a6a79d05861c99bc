/*
 * Turns an integer bound value into a bool that is true only when it equals the integer in the
 * converter parameter, and turns true back into that parameter integer.
 */
using System;
using System.Windows.Data;

namespace Pelbedex.TM1.UI.Converters
{
    public class IntToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null || parameter == null)
            {
                return false;
            }

            // The `as int?` test yields no value for any boxed non-int, such as a long or the
            // string "3", so those convert to false; value 2 with parameter "2" gives true.
            int? intValue = value as int?;
            if (!intValue.HasValue)
            {
                return false;
            }

            if (int.TryParse(parameter.ToString(), out int parameterInt))
            {
                return intValue.Value == parameterInt;
            }

            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null || parameter == null)
            {
                return null;
            }

            // Only true maps back to the parameter integer; false or a non-numeric parameter
            // yields null. The cast needs value to be a boxed bool.
            if ((bool)value && int.TryParse(parameter.ToString(), out int intValue))
            {
                return intValue;
            }

            return null;
        }
    }
}
