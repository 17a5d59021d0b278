namespace PocketFtpServer.Classes
{
    using System;
    using System.Windows;
    using System.Windows.Data;

    /// <summary>
    /// Конвертер из булевого типа в тип видимости.
    /// </summary>
    public class BoolToVisibilityConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Convert bool value to Visibility type.
        /// </summary>
        /// <param name="value">The value of bool type.</param>
        /// <param name="targetType">Ignored.</param>
        /// <param name="parameter">Ignored.</param>
        /// <param name="culture">Ignored.</param>
        /// <returns>The result of conversion.</returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The cast requires a bool, so null or any other type throws. False maps to Collapsed
            // rather than Hidden, so the element also gives up its layout space.
            return (bool)value ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Converting back is not supported.
        /// </summary>
        /// <param name="value">The visibility parameter.</param>
        /// <param name="targetType">Unused.</param>
        /// <param name="parameter">Unused.</param>
        /// <param name="culture">Unused.</param>
        /// <returns>Nothing.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only one-way bindings can use this converter; a two-way binding throws here.
            throw new NotSupportedException();
        }
    }
}
