/*
 * Maps a bound count to Visible when it is positive and to Collapsed otherwise; it converts one
 * way only, since ConvertBack throws.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace PocketFtpServer.Classes
{
    public class ZeroToVisibleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null gives Collapsed; any other value must be a boxed long, because the unboxing
            // cast throws for other boxed types.
            if (value != null && (long)value > 0)
                return Visibility.Visible;
            return Visibility.Collapsed;
        }
        public object ConvertBack(object value, Type targetType,object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
