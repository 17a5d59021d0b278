using System;
using System.ComponentModel;
using System.Globalization;

namespace C1.Phone
{
    /// <summary>
    /// Units of a <see cref="C1ZoomUnit"/>.
    /// </summary>
    public enum C1ZoomUnitType
    {
        /// <summary>The value is a size in screen-independent pixels.</summary>
        Fixed,
        /// <summary>The value is the number of items that fill the screen.</summary>
        Fill,
        /// <summary>One item fills the screen.</summary>
        OneItem
    }

    /// <summary>
    /// Converts the text of a <see cref="C1ZoomUnit"/> ("Fill", "OneItem" or a number) to the unit.
    /// </summary>
    public class C1ZoomUnitTypeConverter : TypeConverter
    {
        /// <summary>
        /// Strings can be converted.
        /// </summary>
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        /// <summary>
        /// "Fill" and "OneItem" (any case) give those units, a number gives a fixed unit of that size.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            var text = value as string;
            if (text == null)
            {
                return base.ConvertFrom(context, culture, value);
            }
            text = text.Trim();
            if (string.Equals(text, "Fill", StringComparison.OrdinalIgnoreCase))
            {
                return C1ZoomUnit.Fill;
            }
            if (string.Equals(text, "OneItem", StringComparison.OrdinalIgnoreCase))
            {
                return C1ZoomUnit.OneItem;
            }
            return new C1ZoomUnit(double.Parse(text, CultureInfo.InvariantCulture));
        }
    }
}
