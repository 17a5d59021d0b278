using System;
using System.ComponentModel;

namespace C1.Phone
{
    /// <summary>
    /// Provides information about the sizing of <see cref="C1ZoomMenu"/> items. <see cref="C1ZoomUnitType"/>
    /// specifies the units used to size the items and <see cref="Value"/> specifies the size value.
    /// </summary>
    [TypeConverter(typeof(C1ZoomUnitTypeConverter))]
    public struct C1ZoomUnit
    {
        /// <summary>
        /// No member changes these after construction, so an instance keeps its hash code while
        /// stored in a dictionary.
        /// </summary>
        private double _value;
        private C1ZoomUnitType _type;

        /// <summary>
        /// Initializes an instance of the <see cref="C1ZoomUnit"/> class with a fixed zoom value.
        /// </summary>
        /// <param name="zoom">Zoom value.</param>
        public C1ZoomUnit(double zoom)
        {
            _type = C1ZoomUnitType.Fixed;
            _value = zoom;
        }

        /// <summary>
        /// Initializes an instance of the <see cref="C1ZoomUnit"/> class with a specified zoom value and unit type.
        /// </summary>
        /// <param name="value">Zoom value.</param>
        /// <param name="type">Unit type.</param>
        public C1ZoomUnit(double value, C1ZoomUnitType type)
        {
            _type = type;
            _value = value;
        }

        /// <summary>
        /// Unit type.
        /// </summary>
        public C1ZoomUnitType Type
        {
            get { return _type; }
        }

        /// <summary>
        /// Unit value.
        /// For fixed and one item the value represents screen size in screen-independent pixels.
        /// For fill the value represents the number of items that fill the screen at the current zoom.
        /// </summary>
        public double Value
        {
            get { return _value; }
        }

        /// <summary>
        /// Whether this size rule is <see cref="C1ZoomUnitType.Fixed"/>.
        /// </summary>
        public bool IsFixed
        {
            get { return _type == C1ZoomUnitType.Fixed; }
        }

        /// <summary>
        /// Whether this size rule is <see cref="C1ZoomUnitType.Fill"/>.
        /// </summary>
        public bool IsFill
        {
            get { return _type == C1ZoomUnitType.Fill; }
        }

        /// <summary>
        /// Whether this size rule is <see cref="C1ZoomUnitType.OneItem"/>.
        /// </summary>
        public bool IsOneItem
        {
            get { return _type == C1ZoomUnitType.OneItem; }
        }

        /// <summary>
        /// Fill size with a default <see cref="Value"/> of 1.
        /// </summary>
        public static C1ZoomUnit Fill
        {
            // Each read builds a new instance; it equals another Fill only if that one also has
            // Value 1.
            get { return new C1ZoomUnit(1, C1ZoomUnitType.Fill); }
        }

        /// <summary>
        /// One Item size with a default <see cref="Value"/> of 1.
        /// </summary>
        public static C1ZoomUnit OneItem
        {
            get { return new C1ZoomUnit(1, C1ZoomUnitType.OneItem); }
        }

        #region object override

        /// <summary>
        /// Compares two <see cref="C1ZoomUnit"/> objects and determines whether the values are equal.
        /// </summary>
        /// <param name="unit1">First instance to compare.</param>
        /// <param name="unit2">Second instance to compare.</param>
        /// <returns>True if the parameters are equal.</returns>
        public static bool operator ==(C1ZoomUnit unit1, C1ZoomUnit unit2)
        {
            // Both type and value must match, and the doubles are compared exactly, so a Fill with
            // Value 2 is not equal to C1ZoomUnit.Fill, and 0.1 + 0.2 does not equal 0.3.
            return unit1._type == unit2._type && unit1._value == unit2._value;
        }

        /// <summary>
        /// Compares two <see cref="C1ZoomUnit"/> objects and determines whether the values are different.
        /// </summary>
        /// <param name="unit1">First instance to compare.</param>
        /// <param name="unit2">Second instance to compare.</param>
        /// <returns>True if the parameters are not equal.</returns>
        public static bool operator !=(C1ZoomUnit unit1, C1ZoomUnit unit2)
        {
            return !(unit1 == unit2);
        }

        /// <summary>
        /// Compares this instance to a specified object and 
        /// determines whether the values are equal.
        /// </summary>
        /// <param name="obj">The value to compare to this instance.</param>
        /// <returns>True if the parameter is a <see cref="C1ZoomUnit"/> object equal to this instance.</returns>
        public override bool Equals(object obj)
        {
            // Any non-C1ZoomUnit object, including null, returns false before the cast runs.
            return obj is C1ZoomUnit && this == (C1ZoomUnit)obj;
        }

        /// <summary>
        /// Returns the hash code.
        /// </summary>
        /// <returns>The hash code of this object.</returns>
        public override int GetHashCode()
        {
            // Uses the same two fields as the equality operator, so equal instances give equal
            // hash codes.
            return _type.GetHashCode() ^ _value.GetHashCode();
        }

        /// <summary>
        /// Returns the string representation of this instance.
        /// </summary>
        /// <returns>Zoom value as string representation.</returns>
        public override string ToString()
        {
            switch (_type)
            {
                case C1ZoomUnitType.Fixed:
                    // Formats with the current culture, so 1.5 may print as "1,5".
                    return String.Format("{0}", _value);

                case C1ZoomUnitType.Fill:
                    // Fill and OneItem text omits Value, so Fill with Value 3 prints the same as
                    // Fill with Value 1.
                    return String.Format("Fill");

                case C1ZoomUnitType.OneItem:
                    return String.Format("OneItem");
            }

            // Reached only when the type holds a number outside the three named members, which an
            // enum cast allows; such units print as "Fill".
            return "Fill";
        }

        #endregion

    }
}
