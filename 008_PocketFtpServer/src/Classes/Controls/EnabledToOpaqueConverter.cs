/*
 * Binding converter that maps a boolean to an opacity: true gives full opacity 1.0 and false gives
 * 0.6, and converting back is not supported.
 */
using System;
using System.Windows.Data;

namespace PocketFtpServer.Classes.Controls
{
    public class EnabledToOpaqueConverter:IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value is cast directly to bool, so the bound source must supply a boolean.
            if ((bool)value == true)
                return 1.0;
            else
                return 0.6;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
