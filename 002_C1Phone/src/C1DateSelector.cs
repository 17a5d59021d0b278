/*
 * Lets a user pick a date from up to three looping lists (years, months and days) taken from the
 * control template. OnApplyTemplate fetches the lists, fills their item collections and hooks
 * their selection events. A change in any list recomputes the day items for the current month and
 * year, then builds a new SelectedDate from the three selected indexes. Setting SelectedDate works
 * the other way: it stores the year and month, refreshes the days and pushes indexes back into the
 * lists, while _updatingSelection keeps the list handlers from writing the date back mid-update.
 * The date pattern decides which lists show and their column order, and the culture supplies the
 * month and weekday names.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace C1.Phone
{
    #region About C1DateSelector...
    //
    //  Class : C1DateSelector
    //
    //  Using this class the end-user can select a date. The input
    //    format can be set so the year, the month, the day can
    //    be in any order and can be omited.
    //
    #endregion
    /// <summary>
    /// Represents a control that allow the end-user to enter a date.
    /// </summary>
    /// <remarks>
    /// <para>The <see cref="C1DateSelector"/> can be used to allow the user enter a date without using the system
    /// application asking for it.</para>
    /// <para>You can use <see cref="C1DateSelector"/> by using a format offering the user the possibility to select
    /// just the day and month or just the month and year (e-commerce web site with monthly report generation) or
    /// the year only.</para> 
    /// </remarks>
    [TemplatePart(Name = DaysListElementName, Type = typeof(C1LoopingList))]
    [TemplatePart(Name = MonthsListElementName, Type = typeof(C1LoopingList))]
    [TemplatePart(Name = YearsListElementName, Type = typeof(C1LoopingList))]
    [StyleTypedProperty(Property = "ItemStyle", StyleTargetType = typeof(C1LoopingListItem))]
    public class C1DateSelector : Control, ILoopingListGroupOwner
    {
        #region Fields

        /// <summary>
        /// Part names the template must supply; they are used both by the TemplatePart attributes
        /// and by the lookups in OnApplyTemplate.
        /// </summary>
        internal const string YearsListElementName = "YearsList";
        internal const string MonthsListElementName = "MonthsList";
        internal const string DaysListElementName = "DaysList";

        /// <summary>
        /// Culture last applied by UpdateCulture. It starts null, so the first call made while
        /// loaded and visible always applies the culture; later calls with an equal culture do
        /// nothing.
        /// </summary>
        private CultureInfo _lastCulture;
        /// <summary>
        /// Item sources bound to the three lists: days are resized in place to the current month's
        /// length, months hold twelve items, and years span FirstYear to LastYear.
        /// </summary>
        private ObservableCollection<DayItem> _daysSource = new ObservableCollection<DayItem>();
        private ObservableCollection<MonthItem> _monthSource = new ObservableCollection<MonthItem>();
        private ObservableCollection<YearItem> _yearSource = new ObservableCollection<YearItem>();
        /// <summary>
        /// Raised while this control sets list indexes itself, so the selection handlers return
        /// early instead of building a date from partly updated lists.
        /// </summary>
        private bool _updatingSelection;
        /// <summary>
        /// Set at the start of OnApplyTemplate and cleared again when a required part is missing;
        /// the selection sync methods check it before touching the list fields.
        /// </summary>
        internal bool _isLoaded;

        internal C1LoopingList _elementYearsList;

        internal C1LoopingList _elementMonthsList;

        internal C1LoopingList _elementDaysList;

        /// <summary>
        /// Year and month used to size the day list. The value 1 is replaced as soon as
        /// SelectedDate is set in the constructor.
        /// </summary>
        private int _month = 1;
        private int _year = 1;
        /// <summary>
        /// Date pattern that drives list visibility, column order and number padding; the
        /// constructor replaces this value with the culture's short date pattern.
        /// </summary>
        private string _dateFormat = "d";
        /// <summary>
        /// Lists registered through ManageInput and exposed by Group.
        /// </summary>
        private IList<C1LoopingList> _lists = new List<C1LoopingList>();

        #endregion

        /// <summary>
        /// Gets or sets the currently selected date in the date selector.
        /// </summary>
        [TypeConverter(typeof(DateTimeTypeConverter))]
        public DateTime SelectedDate
        {
            get { return (DateTime)GetValue(SelectedDateProperty); }
            set { SetValue(SelectedDateProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="SelectedDate"/> property.
        /// </summary>
        public static readonly DependencyProperty SelectedDateProperty =
            DependencyProperty.Register("SelectedDate", typeof(DateTime), typeof(C1DateSelector), new PropertyMetadata(OnSelectedDatePropertyChanged));

        /// <summary>
        /// Forwards to the instance handler with the previous date.
        /// </summary>
        private static void OnSelectedDatePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var calendar = d as C1DateSelector;
            var oldValue = (DateTime)e.OldValue;
            calendar.OnSelectedDateChanged(oldValue);
        }

        private CultureInfo Culture
        {
            get 
            {
                return C1TimeSelector.GetCulture(this);
            }
        }

        /// <summary>
        /// The setter first turns the value into a date pattern for the current culture. Visibility
        /// and order are reapplied only when that pattern differs, so assigning an equivalent
        /// format has no further effect.
        /// </summary>
        internal string Format
        {
            get { return _dateFormat; }
            set
            {
                var newFormat = C1TimeSelector.ParseDateFormatIntoDatePattern(value, Culture);
                if (_dateFormat != newFormat)
                {
                    _dateFormat = newFormat;
                    UpdateEditMode();
                }
            }
        }

        /// <summary>
        /// Runs from the constructor. Setting SelectedDate here fires OnSelectedDateChanged before
        /// any template exists; with _isLoaded false only UpdateDays has an effect, filling day
        /// items for the current month. The culture is applied later from Loaded, once the template
        /// parts are in place.
        /// </summary>
        private void SetCustomDefaultValues()
        {
            _dateFormat = Culture.DateTimeFormat.ShortDatePattern;
            SelectedDate = DateTime.Today;
            Loaded += (sender, e) =>
            {
                UpdateCulture();
            };
        }

        /// <summary>
        /// Acts only when the template is applied, the control is visible and the culture differs
        /// from the last one used. It resets the pattern to the culture's short date pattern,
        /// replacing any earlier Format value. It then reapplies visibility, order, selection,
        /// month names and weekday names.
        /// </summary>
        internal void UpdateCulture ()
        {
            if (_isLoaded && !Culture.Equals(_lastCulture) && Visibility == Visibility.Visible)
            {
                _lastCulture = Culture;
                _dateFormat = _lastCulture.DateTimeFormat.ShortDatePattern;

                OnAfterApplyTemplate();
                UpdateMonthNames();
                UpdateDays();
            }
        }

        /// <summary>
        /// Each list shows only if its letter occurs in the pattern: lowercase 'd' for days,
        /// uppercase 'M' for months (lowercase 'm' means minutes in .NET patterns), 'y' in either
        /// case for years. For example, "MM/yyyy" hides the days list. Column order is recomputed
        /// afterwards.
        /// </summary>
        private void UpdateEditMode()
        {
            if (_elementDaysList != null)
            {
                _elementDaysList.Visibility = _dateFormat.Contains("d") ? Visibility.Visible : Visibility.Collapsed;
            }

            if (_elementYearsList != null)
            {
                _elementYearsList.Visibility = _dateFormat.ToLowerInvariant().Contains("y") ? Visibility.Visible : Visibility.Collapsed;
            }

            if (_elementMonthsList != null)
            {
                _elementMonthsList.Visibility = _dateFormat.Contains("M") ? Visibility.Visible : Visibility.Collapsed;
            }

            UpdateListsOrder();
        }

        /// <summary>
        /// Visibility and columns are set before the indexes are pushed from SelectedDate.
        /// </summary>
        private void OnAfterApplyTemplate()
        {
            UpdateEditMode();
            UpdateSelectionInLists();
        }

        /// <summary>
        /// After upper-casing, each list's column is the rank of the first position of its letter.
        /// For "dd.MM.yyyy", D sits at 0, M at 3 and Y at 6, so days go to column 0, months to 1
        /// and years to 2. A list whose letter is absent keeps its previous column.
        /// </summary>
        private void UpdateListsOrder()
        {
            if (_elementYearsList == null)
            {
                return;
            }

            var index = 0;
            var culturePattern = _dateFormat.ToUpperInvariant();
            var patternOrder = new[] { 'Y', 'M', 'D' };
            var selectors = new FrameworkElement[] { _elementYearsList, _elementMonthsList, _elementDaysList };
            foreach (var selector in GetSelectorsOrderedByCulturePattern(culturePattern, patternOrder, selectors))
            {
                Grid.SetColumn(selector, index++);
            }
        }

        /// <summary>
        /// The days list shares _daysSource, which UpdateDays grows or shrinks in place rather than
        /// replacing.
        /// </summary>
        private void InitializeDaysListPart()
        {
            ManageInput(_elementDaysList);
            _elementDaysList.IsVirtualizing = true;
            _elementDaysList.ItemsSource = _daysSource;
            _elementDaysList.SelectionChanged += OnDaysListSelectionChanged;
            UpdateDays();
        }

        private void InitializeMonthsListPart()
        {
            ManageInput(_elementMonthsList);
            _elementMonthsList.ItemsSource = _monthSource;

            // "MM" gives two-digit month numbers ("D2", so 3 shows as "03"); otherwise "N0" shows
            // 3. Because of the upper-casing, "mm" also counts here.
            var numberFormat = _dateFormat.ToUpperInvariant().Contains("MM") ? "D2" : "N0";
            _monthSource.Clear();
            for (var i = 1; i < 13; i++)
            {
                _monthSource.Add(new MonthItem(i, numberFormat));
            }

            // Names come from the current culture once all twelve items exist; the selection
            // handler is attached only after the list is filled.
            UpdateMonthNames();

            _elementMonthsList.SelectionChanged += OnMonthsListSelectionChanged;
        }

        private void InitializeYearsListPart()
        {
            ManageInput(_elementYearsList);
            _elementYearsList.ItemsSource = _yearSource;
            _elementYearsList.IsVirtualizing = true;
            // Year items are filled before the selection handler is attached.
            UpdateYears();
            _elementYearsList.SelectionChanged += OnYearsListSelectionChanged;
        }

        /// <summary>
        /// A year change can change February's length, so the days are recomputed before the date
        /// is built.
        /// </summary>
        private void OnYearsListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_updatingSelection)
            {
                return;
            }

            if (_elementYearsList.SelectedItem != null)
            {
                _year = (_elementYearsList.SelectedItem as YearItem).YearNumber;
            }

            UpdateDays();
            UpdateSelectedDate();
        }

        /// <summary>
        /// A month change can shrink the day list (31 days in March, 30 in April). UpdateDays runs
        /// first and clamps the day index, so the date built afterwards is valid.
        /// </summary>
        private void OnMonthsListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_updatingSelection)
            {
                return;
            }

            if (_elementMonthsList.SelectedItem != null)
            {
                _month = (_elementMonthsList.SelectedItem as MonthItem).Month;
            }

            UpdateDays();
            UpdateSelectedDate();
        }

        /// <summary>
        /// The day choice never changes list sizes, so only the date is recomputed.
        /// </summary>
        private void OnDaysListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_updatingSelection)
            {
                return;
            }

            UpdateSelectedDate();
        }

        /// <summary>
        /// Moving FirstYear shifts the index of every year and changing either bound changes the
        /// item set, so both bound handlers rebuild the years and reselect.
        /// </summary>
        private void OnFirstYearChanged(int oldValue)
        {
            UpdateYears();
            UpdateSelectionInLists();
        }

        private void OnLastYearChanged(int oldValue)
        {
            UpdateYears();
            UpdateSelectionInLists();
        }

        /// <summary>
        /// Year and month are copied before UpdateDays so the day list matches the new month before
        /// the day index is set from the date.
        /// </summary>
        private void OnSelectedDateChanged(DateTime oldValue)
        {
            _year = SelectedDate.Year;
            _month = SelectedDate.Month;

            UpdateCulture();
            UpdateDays();
            UpdateSelectionInLists();
        }

        /// <summary>
        /// The year is clamped into [FirstYear, LastYear] and then offset. With FirstYear 1900, the
        /// year 2024 gives index 124 and 1850 gives index 0. Month and day indexes are their values
        /// minus one.
        /// </summary>
        private void UpdateSelectionInLists()
        {
            if (_isLoaded)
            {
                _updatingSelection = true;
                _elementYearsList.SelectedIndex = Math.Max(FirstYear, Math.Min(LastYear, SelectedDate.Year)) - FirstYear;
                _elementMonthsList.SelectedIndex = SelectedDate.Month - 1;
                _elementDaysList.SelectedIndex = SelectedDate.Day - 1;
                _updatingSelection = false;
            }
        }

        /// <summary>
        /// This is the inverse of UpdateSelectionInLists: year = index + FirstYear, month = index +
        /// 1, day = index + 1. It runs only while every list has a selection. Setting SelectedDate
        /// re-enters OnSelectedDateChanged, which resyncs the lists.
        /// </summary>
        private void UpdateSelectedDate()
        {
            if (_isLoaded)
            {
                if (_elementYearsList.SelectedIndex >= 0 && _elementMonthsList.SelectedIndex >= 0 && _elementDaysList.SelectedIndex >= 0)
                {
                    SelectedDate = new DateTime(_elementYearsList.SelectedIndex + FirstYear, _elementMonthsList.SelectedIndex + 1,
                        _elementDaysList.SelectedIndex + 1);
                }
            }
        }

        /// <summary>
        /// Pairs each pattern character with the selector at the same array index, keyed by the
        /// character's first position in the pattern. Characters not found (-1) and null selectors
        /// are dropped, and the rest are sorted by position. Argument checks throw when the call is
        /// made, while the filtering and sorting run only when the result is enumerated.
        /// </summary>
        internal static IEnumerable<FrameworkElement> GetSelectorsOrderedByCulturePattern(string pattern, char[] patternCharacters, FrameworkElement[] selectors)
        {
            #region Exceptions
            if (pattern == null)
            {
                throw new ArgumentNullException("pattern");
            }
            if (patternCharacters == null)
            {
                throw new ArgumentNullException("patternCharacters");
            }
            if (selectors == null)
            {
                throw new ArgumentNullException("selectors");
            }
            if (patternCharacters.Length != selectors.Length)
            {
                throw new ArgumentException("Arrays must contain the same number of elements.");
            }
            #endregion
            var positions = new List<KeyValuePair<int, FrameworkElement>>(patternCharacters.Length);
            for (var i = 0; i < patternCharacters.Length; i++)
			{
                positions.Add(new KeyValuePair<int, FrameworkElement>(pattern.IndexOf(patternCharacters[i]), selectors[i]));
			}
            return positions.Where(p => !(-1 == p.Key)).OrderBy(p => p.Key).Select(p => p.Value).Where(s => !(null == s));
        }

        /// <summary>
        /// Clears and refills the years, and does nothing when the years list is absent. If
        /// FirstYear is greater than LastYear, no year items are added.
        /// </summary>
        private void UpdateYears()
        {
            if (_elementYearsList != null)
            {
                _yearSource.Clear();
                for (var i = FirstYear; i <= LastYear; i++)
                {
                    _yearSource.Add(new YearItem(i));
                }
            }
        }

        /// <summary>
        /// Walks the list's Items rather than _monthSource, casting each one to MonthItem in the
        /// foreach.
        /// </summary>
        private void UpdateMonthNames()
        {
            if (_elementMonthsList != null)
            {
                var dtfi = Culture.DateTimeFormat;
                foreach (MonthItem month in _elementMonthsList.Items)
                {
                    month.UpdateMonthName(dtfi);
                }
            }
        }

        /// <summary>
        /// Resizes _daysSource at the end rather than rebuilding it, so existing items and the
        /// selection stay in place. Going from 31 to 28 days removes days 31, 30 and 29. Padding is
        /// "D2" when the upper-cased pattern contains "DD". Every day then gets its format and the
        /// weekday name for the current month and year.
        /// </summary>
        private void UpdateDays()
        {
            var numberFormat = _dateFormat.ToUpperInvariant().Contains("DD") ? "D2" : "N0";

            var newDaysCount = DateTime.DaysInMonth(_year, _month);
            if (_daysSource.Count < newDaysCount)
            {
                for (var i = _daysSource.Count; i < newDaysCount; i++)
                {
                    _daysSource.Add(new DayItem(i + 1, numberFormat));
                }
            }
            else if (newDaysCount < _daysSource.Count)
            {
                if (_elementDaysList != null)
                {
                    // The selection is clamped before items are removed, so it never points past
                    // the end. An index of -1 stays -1. The guard flag keeps the days handler from
                    // building a date from month and year lists that are not updated yet.
                    _updatingSelection = true;
                    _elementDaysList.SelectedIndex = Math.Min(_elementDaysList.SelectedIndex, newDaysCount - 1);
                    _updatingSelection = false;
                }

                for (var i = _daysSource.Count; i > newDaysCount; i--)
                {
                    _daysSource.RemoveAt(i - 1);
                }
            }

            var dtfi = Culture.DateTimeFormat;
            foreach (var d in _daysSource)
            {
                // If the DateTime constructor throws for this day, month and year, the day keeps
                // its item but its weekday name is blanked.
                try
                {
                    var date = new DateTime(_year, _month, d.Day);
                    d.Format = numberFormat;
                    d.DayName = dtfi.GetDayName(date.DayOfWeek);
                }
                catch
                {
                    d.DayName = "";
                }
            }
        }

        /// <summary>
        /// Called once per list from each initializer; the list is added to Group and gets this
        /// control as its owner.
        /// </summary>
        private void ManageInput(C1LoopingList list)
        {
            _lists.Add(list);
            list.GroupOwner = this;
        }

        /// <summary>
        /// Gets the looping lists that belong to this date selector.
        /// </summary>
        public IList<C1LoopingList> Group
        {
            get { return _lists; }
        }

        /// <summary>
        /// Creates a string representation for the selected date.
        /// </summary>
        /// <returns>A string representation for the selected date.</returns>
        public override string ToString()
        {
            // Uses the current Format pattern and the control's culture.
            return SelectedDate.ToString(Format, Culture);
        }

        /// <summary>
        /// Gets or sets the style of the items in the lists.
        /// </summary>
        /// <remarks>
        /// The ItemStyle has no effect and C1LoopingList's ItemStyle (or ItemTemplate) should be used instead. 
        /// </remarks>
        public Style ItemStyle
        {
            get { return (Style)GetValue(ItemStyleProperty); }
            set { SetValue(ItemStyleProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="ItemStyle"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ItemStyleProperty =
            DependencyProperty.Register("ItemStyle", typeof(Style), typeof(C1DateSelector), null);


        /// <summary>Identifies the <see cref="FirstYear"/> dependency property.</summary>
        public static readonly DependencyProperty FirstYearProperty =
            DependencyProperty.Register("FirstYear", typeof(int), typeof(C1DateSelector), new PropertyMetadata(1, OnFirstYearPropertyChanged));
        /// <summary>
        /// Gets or sets the first year that is available for selection in the C1DateSelector.
        /// </summary>
        public int FirstYear
        {
            get { return (int)GetValue(FirstYearProperty); }
            set { SetValue(FirstYearProperty, value); }
        }
        private static void OnFirstYearPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var calendar = d as C1DateSelector;
            var oldValue = (int)e.OldValue;
            calendar.OnFirstYearChanged(oldValue);
        }

        /// <summary>Identifies the <see cref="LastYear"/> dependency property.</summary>
        public static readonly DependencyProperty LastYearProperty =
            DependencyProperty.Register("LastYear", typeof(int), typeof(C1DateSelector), new PropertyMetadata(4000, OnLastYearPropertyChanged));
        /// <summary>
        /// Gets or sets the last year that is available for selection in the C1DateSelector.
        /// </summary>
        public int LastYear
        {
            get { return (int)GetValue(LastYearProperty); }
            set { SetValue(LastYearProperty, value); }
        }
        private static void OnLastYearPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var calendar = d as C1DateSelector;
            var oldValue = (int)e.OldValue;
            calendar.OnLastYearChanged(oldValue);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="C1DateSelector"/> class.
        /// </summary>
        public C1DateSelector()
        {
            // DefaultStyleKey selects the default template; the pattern and date are set before
            // any template is applied.
            DefaultStyleKey = typeof(C1DateSelector);
            SetCustomDefaultValues();
        }

        /// <summary>
        /// Builds the visual tree for the control when a new template is applied.
        /// </summary>
        public override void OnApplyTemplate()
        {
            // Collects the messages for missing parts; each part is initialized only if found, and
            // each lookup is marked as required.
            string errors = string.Empty;
            base.OnApplyTemplate();
            _isLoaded = true;

            _elementYearsList = GetTemplateChild<C1LoopingList>(YearsListElementName, true, ref errors);
            if (_elementYearsList != null)
            {
                InitializeYearsListPart();
            }
            _elementMonthsList = GetTemplateChild<C1LoopingList>(MonthsListElementName, true, ref errors);
            if (_elementMonthsList != null)
            {
                InitializeMonthsListPart();
            }
            _elementDaysList = GetTemplateChild<C1LoopingList>(DaysListElementName, true, ref errors);
            if (_elementDaysList != null)
            {
                InitializeDaysListPart();
            }

            // A missing part leaves the control unloaded. Without a template the method returns
            // quietly, at design time the errors are ignored, and otherwise it throws with the
            // collected details.
            if (!string.IsNullOrEmpty(errors))
            {
                _isLoaded = false;

                if (null == Template)
                    return;
                if (!PlatformIndependent.IsInDesignMode(this))
                {
                    throw new InvalidOperationException
                    (
                        string.Format(CultureInfo.InvariantCulture,
                            "Template cannot be applied to C1DateSelector.\nDetails: {0}",
                            errors));
                }
            }
            else
            {
                // Runs only when all three parts are present.
                OnAfterApplyTemplate();
            }
        }

        /// <summary>
        /// Looks up the named child, lets ApplyTemplateHelper add a message to errors, and returns
        /// the child cast to T, or null.
        /// </summary>
        private T GetTemplateChild<T>(string childName, bool required, ref string errors) where T : class
        {
            var child = GetTemplateChild(childName);
            ApplyTemplateHelper.VerifyTemplateChild(typeof(T),
                "template part", childName, child, required, ref errors);
            return child as T;
        }

        /// <summary>
        /// Same pattern as GetTemplateChild, but for entries in an element's resource dictionary.
        /// </summary>
        private static T GetTemplateChildResource<T>(FrameworkElement root, string resourceName, bool required, ref string errors) where T : class
        {
            var resource = root.Resources[resourceName];
            ApplyTemplateHelper.VerifyTemplateChild(typeof(T), 
                "resource", resourceName, resource, required, ref errors);
            return resource as T;
        }

        private static Storyboard GetTemplateChildResource(FrameworkElement root, string resourceName, bool required, ref string errors)
        {
            return GetTemplateChildResource<Storyboard>(root, resourceName, required, ref errors);
        }
    }
}
