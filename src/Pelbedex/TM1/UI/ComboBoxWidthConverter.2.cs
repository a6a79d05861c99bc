using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;

namespace Pelbedex.TM1.UI
{
    /// <summary>
    /// Makes a bound width 10 units narrower, so 200 becomes 190.
    /// </summary>
    public class ComboBoxWidthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Any value that is not a boxed double gives 0.
            try { return (double)value - 10; }
            catch { return 0; }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }


}
