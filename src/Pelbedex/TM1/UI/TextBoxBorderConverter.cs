/*
 * Picks a border brush for a comment text box by comparing its bound annotation with the entry of
 * the same ID in the editor's shared saved-copy list, which is only read here.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Pelbedex.TM1.API;

namespace Pelbedex.TM1.UI
{
    
    /// <summary>
    /// Text box converter for in cell editor
    /// </summary>
    public class TextBoxBorderConverter : IMultiValueConverter
    {
        /// <summary>
        /// Convert input textbox color depending on the comment is empty or changed
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // Only the first binding value is used, and it must be the text box itself.
                TextBox tb = (TextBox)values[0];
                var currentDataContest = (Annotation)tb.DataContext;
                // FirstOrDefault gives null when no saved entry has this ID, or the first entry if
                // IDs repeat.
                var comparer = AnnotationEditor.CellAnnotationsCopy.Where(r => r.ID == currentDataContest.ID).FirstOrDefault();

                // Plain string comparison, so "abc" against a saved "abc " gives gold; a null
                // comparer throws here.
                if (currentDataContest.CommentValue != comparer.CommentValue)
                    return Brushes.Gold;
                else
                    return Brushes.Black;
            }
            catch
            {
                // Any failure, such as a missing or wrong-typed value or no saved match, shows
                // black.
                return Brushes.Black;
            }
        }


        /// <summary>
        /// No imlementation
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only one-way bindings can use this converter.
            throw new NotImplementedException();
        }
    }
}
