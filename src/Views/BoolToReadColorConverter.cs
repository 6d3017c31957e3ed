using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace SolleTec.Views
{
    /// <summary>
    /// Colours the read marker of a notification: empty once read, filled while unread.
    /// </summary>
    public class BoolToReadColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is true ? Brushes.Transparent : Brushes.DodgerBlue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
