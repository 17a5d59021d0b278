/*
 * Item types shown by the date selector's year, month and day lists. Year items are fixed once
 * built. Month and day items raise PropertyChanged when their name or number text changes, so
 * bound item templates refresh after a culture or pattern change without the items being replaced.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace C1.Phone
{
    #region DateSelectorItem
    internal class YearItem
    {
        public int YearNumber { get; private set; }

        public YearItem(int yearNumber)
        {
            YearNumber = yearNumber;
        }

        public override string ToString()
        {
            return YearNumber.ToString();
        }
    }

    internal class MonthItem : INotifyPropertyChanged
    {
        private string _monthName = "";

        public int Month { get; private set; }

        /// <summary>
        /// Text fixed at construction from the given format; "D2" turns 3 into "03" and "N0" turns
        /// it into "3".
        /// </summary>
        public string MonthNumber { get; private set; }

        /// <summary>
        /// Stays empty until UpdateMonthName supplies a culture's name; change notice is raised
        /// only when the text actually differs.
        /// </summary>
        public string MonthName
        {
            get { return _monthName; }
            private set
            {
                if (_monthName != value)
                {
                    _monthName = value;
                    RaisePropertyChanged("MonthName");
                }
            }
        }

        public MonthItem(int monthNumber, string format)
        {
            Month = monthNumber;
            MonthNumber = monthNumber.ToString(format);
        }

        public override string ToString()
        {
            return MonthName;
        }

        /// <summary>
        /// Reads the full month name for Month (1 to 12) from the given format info.
        /// </summary>
        public void UpdateMonthName(System.Globalization.DateTimeFormatInfo dtfi)
        {
            MonthName = dtfi.GetMonthName(Month);
        }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }

    internal class DayItem : INotifyPropertyChanged
    {
        private string _format;
        private string _dayName = "";

        public int Day { get; private set; }

        /// <summary>
        /// Computed on every read from the current format, which is why the Format setter raises a
        /// change for DayNumber rather than for Format.
        /// </summary>
        public string DayNumber
        {
            get { return Day.ToString(_format); }
        }

        public DayItem(int dayNumber, string format)
        {
            _format = format;
            Day = dayNumber;
        }

        public override string ToString()
        {
            return DayNumber;
        }

        public string Format
        {
            get { return _format; }
            set
            {
                if (_format != value)
                {
                    _format = value;
                    RaisePropertyChanged("DayNumber");
                }
            }
        }

        /// <summary>
        /// Set by the selector to the weekday name for this day in the current month, or to an
        /// empty string when that date cannot be built.
        /// </summary>
        public string DayName
        {
            get { return _dayName; }
            set
            {
                if (_dayName != value)
                {
                    _dayName = value;
                    RaisePropertyChanged("DayName");
                }
            }
        }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
    #endregion
}
