/*
 * Returns the bound width minus 10, so a bound element sits a little narrower than its source; for
 * example, 150 gives 140. A value that is not a boxed double, including null, gives 0, and binding
 * back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Pelbedex.TM1.UI
{
    /// <summary>
    /// Converter used to save space on the UI
    /// </summary>
    public class ComboBoxWidthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                return (double)value - 10;
            }
            catch
            {
                return 0;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
