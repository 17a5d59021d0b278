// Stand-in for System.Windows.Data of Silverlight for Windows Phone: a {Binding} the XAML names is kept on
// its element and sets the property from the element's DataContext (path of properties, converter) when the
// DataContext is set or the source raises PropertyChanged. TwoWay bindings do not write back.
using System.Globalization;
using System.Reflection;

namespace System.Windows.Data
{
    public enum BindingMode { OneWay = 1, OneTime = 2, TwoWay = 3 }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }


    public class Binding
    {
        public Binding() { }
        public Binding(string path) { Path = new PropertyPath(path); }

        public PropertyPath Path { get; set; }
        public BindingMode Mode { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public string ElementName { get; set; }
        public object Source { get; set; }

        internal void Apply(FrameworkElement target, PropertyInfo property)
        {
            object value = Source ?? (ElementName != null ? target.FindName(ElementName) : target.DataContext);
            if (value == null)
                return;
            foreach (var name in (Path?.Path ?? "").Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var p = value?.GetType().GetProperty(name);
                if (p == null)
                    return;
                value = p.GetValue(value);
            }
            try
            {
                if (Converter != null)
                    value = Converter.Convert(value, property.PropertyType, ConverterParameter, CultureInfo.CurrentUICulture);
                if (value != null && !property.PropertyType.IsInstanceOfType(value))
                    value = property.PropertyType == typeof(string) ? value.ToString() : Markup.XamlLoader.Convert(value.ToString(), property.PropertyType);
                property.SetValue(target, value);
            }
            catch (Exception)
            {
                // A value the property cannot take leaves the property as it was, as a failed binding does.
            }
        }
    }
}

namespace System.Windows
{
    public sealed class PropertyPath
    {
        public PropertyPath(string path) { Path = path; }

        public string Path { get; }
    }
}
