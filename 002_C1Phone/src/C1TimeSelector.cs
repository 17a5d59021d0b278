using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Markup;
using C1.Phone;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Xna.Framework.Input.Touch;

namespace C1.Phone
{
	/// <summary>
	/// Represents a control that allows the user to select a time.
	/// </summary>
	[TemplatePart(Name = C1TimeSelector.AMPMListElementName, Type = typeof(C1LoopingList))]
	[TemplatePart(Name = C1TimeSelector.MinutesListElementName, Type = typeof(C1LoopingList))]
	[TemplatePart(Name = C1TimeSelector.HoursListElementName, Type = typeof(C1LoopingList))]
	[StyleTypedProperty(Property = "ItemStyle", StyleTargetType = typeof(C1LoopingListItem))]
	public class C1TimeSelector : Control, ILoopingListGroupOwner
	{
		#region ** fields
		private static readonly Regex HourFormatRegex = new Regex("[hH]{1,2}");
		private CultureInfo _lastCulture;
		private string _timeFormat;
		private IList<C1LoopingList> _lists = new List<C1LoopingList>();
		private bool _updatingSelection;
		internal bool _isLoaded;

		internal const string HoursListElementName = "HoursList";
		internal const string MinutesListElementName = "MinutesList";
		internal const string AMPMListElementName = "AMPMList";

		internal C1LoopingList _elementHoursList;
		internal C1LoopingList _elementMinutesList;
		internal C1LoopingList _elementAMPMList;
		#endregion
		/// <summary>
		/// Returns the CultureInfo for the specified element.
		/// </summary>
		internal static CultureInfo GetCulture(FrameworkElement element)
		{
			CultureInfo result = CultureInfo.CurrentCulture;

			if (element != null)
			{
				XmlLanguage c1Culture = (XmlLanguage)element.GetValue(FrameworkElement.LanguageProperty);

				// An "en-US" Language that was only inherited, with no local value on this element
				// or the root visual, is treated as unset, so the phone's current culture is used
				// instead.
				if (c1Culture.IetfLanguageTag.ToLower() == "en-us" &&
					element.ReadLocalValue(FrameworkElement.LanguageProperty) == DependencyProperty.UnsetValue)
				{
					// A null root visual (e.g. before the page is shown) also falls back to the
					// current culture.
					if (Application.Current.RootVisual == null ||
						((FrameworkElement)Application.Current.RootVisual).ReadLocalValue(FrameworkElement.LanguageProperty) ==
						DependencyProperty.UnsetValue)
					{
						return result;
					}
				}

				if (c1Culture != null)
				{
					try
					{
						// An IETF tag that CultureInfo cannot build falls back to en-US instead of
						// failing.
						result = new CultureInfo(c1Culture.IetfLanguageTag);
					}
					catch (ArgumentException)
					{
						result = new CultureInfo("en-us");
					}
				}

			}

			return result;
		}
		/// <summary>
		/// Updates the drop down list entries when the culture changes.
		/// </summary>
		internal void UpdateCulture()
		{
			// Lists are rebuilt only after the template is applied, while visible, and when the
			// culture differs from the one last used, so repeated calls with the same culture cost
			// nothing.
			if (_isLoaded && !Culture.Equals(_lastCulture) && Visibility == System.Windows.Visibility.Visible)
			{
				_lastCulture = Culture;
				_timeFormat = _lastCulture.DateTimeFormat.ShortTimePattern;
				UpdateHours();
				UpdateMinutes();
				UpdateAMPM();
				OnAfterApplyTemplate();
			}
		}
		/// <summary>
		/// Returns the culture, used to display the date time values.
		/// </summary>
		private CultureInfo Culture
		{
			get
			{
				return GetCulture(this);
			}
		}
		/// <summary>
		/// Standard one-letter date formats map to the culture's patterns; any other string is
		/// returned unchanged as a custom pattern.
		/// </summary>
		internal static string ParseDateFormatIntoDatePattern(string sDateFormat, CultureInfo culture)
		{
			DateTimeFormatInfo formatInfo = culture.DateTimeFormat;
			string sPattern = sDateFormat;

			switch (sDateFormat)
			{
				case "":
				case "d":
				case "g":
				case "G":
					sPattern = formatInfo.ShortDatePattern;
					break;
				case "D":
				case "f":
				case "F":
				case "U":
					sPattern = formatInfo.LongDatePattern;
					break;
				case "Y":
				case "y":
					sPattern = formatInfo.YearMonthPattern;
					break;
				case "m":
				case "M":
					sPattern = formatInfo.MonthDayPattern;
					break;
			}
			return sPattern;
		}
		/// <summary>
		/// Only "", "t" and "T" are expanded; anything else is taken as a custom time pattern.
		/// </summary>
		internal static string ParseTimeFormatIntoTimePattern(string sTimeFormat, CultureInfo culture)
		{
			DateTimeFormatInfo formatInfo = culture.DateTimeFormat;
			string sPattern = sTimeFormat;

			switch (sTimeFormat)
			{
				case "":
				case "t":
					sPattern = formatInfo.ShortTimePattern;
					break;
				case "T":
					sPattern = formatInfo.LongTimePattern;
					break;
			}
			return sPattern;
		}
		internal string Format
		{
			get
			{
				return _timeFormat;
			}
			set
			{
				// Shorthand "t", "T" or an empty string is expanded to the culture's pattern
				// before comparing, so equivalent values do not trigger a rebuild.
				string timeFormat = ParseTimeFormatIntoTimePattern(value, Culture);
				if (_timeFormat != timeFormat)
				{
					_timeFormat = timeFormat;
					UpdateEditMode();
				}
			}
		}
		void SetCustomDefaultValues()
		{
			//set default values 
			_timeFormat = Culture.DateTimeFormat.ShortTimePattern;
			// Default is the current time of day including seconds, which the lists cannot show.
			SelectedTime = DateTime.Now.TimeOfDay;
			
			//Handling Culture Change
			Loaded += (sender, e) =>
			{
				UpdateCulture();
			};
		}
		#region ** object model

		private bool UsesTwentyFourHourClock
		{
			get
			{
				// Only an uppercase H in the pattern (e.g. "HH:mm") means 24-hour; "h:mm tt" is
				// 12-hour.
				return _timeFormat.Contains("H");
			}
		}
		void UpdateEditMode()
		{
			if (_elementAMPMList != null)
			{
				_elementAMPMList.Visibility = UsesTwentyFourHourClock ? Visibility.Collapsed : Visibility.Visible;
			}

			UpdateListsOrder();
		}
		#endregion
        
		#region Lists

		void OnAfterApplyTemplate()
		{
			UpdateEditMode();
			UpdateSelectionInLists();
		}

		void UpdateListsOrder()
		{
			if (_elementHoursList == null)
			{
				return;
			}

			int columnPosition = 0;
			// Upper-casing lets H/h, M/m and T/t match one letter each when ordering the columns
			// by their position in the pattern.
			string upperedText = _timeFormat.ToUpperInvariant();
			foreach (var element in C1DateSelector.GetSelectorsOrderedByCulturePattern(upperedText, new[] {'H', 'M', 'T'}, new FrameworkElement[] { _elementHoursList, _elementMinutesList, _elementAMPMList }))
			{
				// Columns are numbered by the order the hour, minute and AM/PM parts appear in the
				// culture pattern, e.g. "tt h:mm" puts AM/PM in column 0.
				Grid.SetColumn(element, columnPosition++);
			}
		}

		void InitializeAMPMListPart()
		{
			ManageInput(_elementAMPMList);

			_elementAMPMList.SelectionChanged += OnAMPMListSelectionChanged;

			UpdateAMPM();
		}

		void InitializeMinutesListPart()
		{
			ManageInput(_elementMinutesList);

			_elementMinutesList.IsVirtualizing = true;
			// Items are filled before the handler is attached, so populating the list does not
			// write back SelectedTime.
			UpdateMinutes();
			_elementMinutesList.SelectionChanged += OnMinutesListSelectionChanged;
		}

		void InitializeHoursListPart()
		{
			ManageInput(_elementHoursList);

			_elementHoursList.IsVirtualizing = true;
			UpdateHours();
			_elementHoursList.SelectionChanged += OnHoursListSelectionChanged;
		}

		void OnHoursListSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			// Skips changes caused by UpdateSelectionInLists; only user scrolling should set
			// SelectedTime.
			if (_updatingSelection)
			{
				return;
			}

			UpdateSelectedTime();
		}

		void OnMinutesListSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			if (_updatingSelection)
			{
				return;
			}

			UpdateSelectedTime();
		}

		void OnAMPMListSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			if (_updatingSelection)
			{
				return;
			}

			UpdateSelectedTime();
		}
		void OnSelectedTimeChanged(TimeSpan oldValue)
		{
			UpdateCulture();
			UpdateSelectionInLists();
		}

		void UpdateSelectionInLists()
		{
			if (_isLoaded)
			{
				// Setting SelectedIndex raises SelectionChanged; the flag makes the handlers
				// ignore those events so they do not write SelectedTime back while it is being
				// mirrored into the lists.
				_updatingSelection = true;

				// In 12-hour mode the hours list has 12 entries (0..11), so 13:45 selects index 1
				// and the AM/PM list carries the half of the day; in 24-hour mode the hour is the
				// index itself.
				_elementHoursList.SelectedIndex = UsesTwentyFourHourClock ? SelectedTime.Hours : SelectedTime.Hours % 12;
				_elementMinutesList.SelectedIndex = SelectedTime.Minutes;

				if (!UsesTwentyFourHourClock)
				{
					_elementAMPMList.SelectedIndex = SelectedTime.Hours < 12 ? 0 : 1;
				}

				// The flag is cleared without try/finally, so an exception from a list setter
				// would leave the handlers ignoring user input.
				_updatingSelection = false;
			}
		}

		void UpdateSelectedTime()
		{
			// Any list with no selection (index -1) leaves SelectedTime unchanged rather than
			// building a partial time.
			if (_isLoaded && _elementHoursList.SelectedIndex >= 0 && _elementMinutesList.SelectedIndex >= 0)
			{
				if (UsesTwentyFourHourClock || _elementAMPMList.SelectedIndex >= 0)
				{
					// Inverse of UpdateSelectionInLists: hour index plus 12 for the second AM/PM
					// entry, e.g. index 1 with PM gives 13:xx. Seconds are always dropped to zero.
					SelectedTime = new TimeSpan(
						_elementHoursList.SelectedIndex + (UsesTwentyFourHourClock ? 0 : _elementAMPMList.SelectedIndex * 12),
						_elementMinutesList.SelectedIndex,
						0);
				}
			}
		}

		void UpdateHours()
		{
			if (_elementHoursList != null)
			{
				// Takes the first one- or two-letter hour token from the pattern, e.g. "h" from
				// "h:mm tt" or "HH" from "HH:mm".
				var regexMatch = HourFormatRegex.Match(_timeFormat);
				var hourNumberFormat = regexMatch.Value;

				if (hourNumberFormat.Length == 1)
				{
					// A single-letter custom format would be read as a standard format string; the
					// "%" prefix forces it to be a custom hour specifier.
					hourNumberFormat = "%" + hourNumberFormat;
				}

				// Index and hour value match, so SelectedIndex can be used directly as the hour.
				_elementHoursList.ItemsSource = Enumerable.Range(0, UsesTwentyFourHourClock ? 24 : 12)
					.Select(i => new HourItem(i, hourNumberFormat));
			}
		}
		void UpdateMinutes()
		{
			if (_elementMinutesList != null)
			{
				// "D2" pads minutes to two digits (5 -> "05") when the pattern has "mm"; otherwise
				// "N0" gives "5".
				string minuteNumberFormat = _timeFormat.ToUpperInvariant().Contains("MM") ? "D2" : "N0";
				_elementMinutesList.ItemsSource = Enumerable.Range(0, 60)
					.Select(i => new MinuteItem(i, minuteNumberFormat));
			}
		}
		void UpdateAMPM()
		{
			if (_elementAMPMList != null)
			{
				// Cultures with no AM designator get no AM/PM column even if the pattern is
				// 12-hour.
				if (string.IsNullOrEmpty(Culture.DateTimeFormat.AMDesignator))
				{
					_elementAMPMList.Visibility = Visibility.Collapsed;
				}
				else
				{
					// Order matters: index 0 is AM and index 1 is PM, matching the arithmetic in
					// UpdateSelectedTime.
					_elementAMPMList.ItemsSource = new[]
					{
						new AMPMItem(Culture.DateTimeFormat.AMDesignator),
						new AMPMItem(Culture.DateTimeFormat.PMDesignator)
					};
				}
			}
		}
		void ManageInput(C1LoopingList list)
		{
			// Every initialized list is appended to Group, so reapplying the template adds the new
			// parts again.
			_lists.Add(list);
			list.GroupOwner = this;
		}
		#endregion
		/// <summary>
		/// Gets the list of <see cref="C1LoopingList"/> contained in the time selector.
		/// </summary>
		public IList<C1LoopingList> Group
		{
			get { return _lists; }
		}
		/// <summary>
		/// Returns a string representation of the C1TimeSelector.
		/// </summary>
		/// <returns>String representation of the C1TimeSelector.</returns>
		public override string ToString()
		{
			return SelectedTime.ToString();
		}

		/// <summary>
		/// Gets or sets the currently selected time.
		/// </summary>
		public TimeSpan SelectedTime
		{
			get { return (TimeSpan)GetValue(SelectedTimeProperty); }
			set { SetValue(SelectedTimeProperty, value); }
		}
		/// <summary>
		/// Identifies the <see cref="SelectedTime"/> dependency property.
		/// </summary>
		/// <value>
		/// Identifies the <see cref="SelectedTime"/> dependency property.
		/// </value>
		public static readonly DependencyProperty SelectedTimeProperty =
			DependencyProperty.Register(
				"SelectedTime",
				typeof(TimeSpan),
				typeof(C1TimeSelector),
				new PropertyMetadata(OnSelectedTimePropertyChanged));
		private static void OnSelectedTimePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var timeSelector = d as C1TimeSelector;
			var oldValue = (TimeSpan)e.OldValue;
			timeSelector.OnSelectedTimeChanged(oldValue);
		}

		/// <summary>
		/// Gets or sets a style that is applied to the C1LoopingListItem.
		/// </summary>
		public Style ItemStyle
		{
			get { return (Style)GetValue(ItemStyleProperty); }
			set { SetValue(ItemStyleProperty, value); }
		}

		/// <summary>
		/// Identifies the <see cref="ItemStyle"/> dependency property.
		/// </summary>
		/// <value>
		/// Identifies the <see cref="ItemStyle"/> dependency property.
		/// </value>
		public static readonly DependencyProperty ItemStyleProperty =
			DependencyProperty.Register(
				"ItemStyle",
				typeof(Style),
				typeof(C1TimeSelector),
				null);

		/// <summary>
		/// Initializes a new instance of the <see cref="C1TimeSelector"/> class.
		/// </summary>
		public C1TimeSelector()
		{
			DefaultStyleKey = typeof(C1TimeSelector);
			SetCustomDefaultValues();

		}

		/// <summary>
		/// When overridden in a derived class, is invoked whenever application 
		/// code or internal processes (such as a rebuilding layout pass) call ApplyTemplate.
		/// </summary>
		public override void OnApplyTemplate()
		{
			var errors = string.Empty;

			base.OnApplyTemplate();

			// Set before the parts are fetched so the Initialize calls and their list updates run;
			// reset below if any part is missing.
			_isLoaded = true;

			_elementHoursList = GetTemplateChild<C1LoopingList>(HoursListElementName, true, ref errors);
			if (_elementHoursList != null)
			{
				InitializeHoursListPart();
			}

			_elementMinutesList = GetTemplateChild<C1LoopingList>(MinutesListElementName, true, ref errors);
			if (_elementMinutesList != null)
			{
				InitializeMinutesListPart();
			}

			_elementAMPMList = GetTemplateChild<C1LoopingList>(AMPMListElementName, true, ref errors);
			if (_elementAMPMList != null)
			{
				InitializeAMPMListPart();
			}

			if (!string.IsNullOrEmpty(errors))
			{
				// In design mode or without a template, missing parts are tolerated and the
				// control stays unloaded; at run time they throw.
				_isLoaded = false;
				if (Template == null)
				{
					return;
				}
				if (!PlatformIndependent.IsInDesignMode(this))
				{
					throw new InvalidOperationException(string.Format(
						CultureInfo.InvariantCulture,
						"Template cannot be applied to C1TimeSelector.\nDetails: {0}",
						errors));
				}
			}
			else
			{
				OnAfterApplyTemplate();
			}
		}

		T GetTemplateChild<T>(string childName, bool required, ref string errors) where T : class
		{
			var child = GetTemplateChild(childName);
			ApplyTemplateHelper.VerifyTemplateChild(typeof(T), "template part", childName, child, required, ref errors);
			return child as T;
		}

		private static T GetTemplateChildResource<T>(FrameworkElement root, string resourceName, bool required, ref string errors) where T : class
		{
			var resource = root.Resources[resourceName];
			ApplyTemplateHelper.VerifyTemplateChild(typeof(T), "resource", resourceName, resource, required, ref errors);
			return resource as T;
		}

		private static Storyboard GetTemplateChildResource(FrameworkElement root, string resourceName, bool required, ref string errors)
		{
			return GetTemplateChildResource<Storyboard>(root, resourceName, required, ref errors);
		}
	}

	#region** HourItem
	/// <summary>
	/// Represents an item used to display the list of Hours.
	/// </summary>
	class HourItem
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="HourItem"/> class.
		/// </summary>
		/// <param name="hourNumber"></param>
		/// <param name="format"></param>
		public HourItem(int hourNumber, string format)
		{
			Hour = hourNumber;
			// The hour is formatted through today's date so culture rules apply, e.g. hour 0 with
			// "%h" shows "12" and with "HH" shows "00".
			HourNumber = DateTime.Today.AddHours(hourNumber).ToString(format);
		}

		/// <summary>
		/// Gets the number of hour.
		/// </summary>
		public int Hour { get; private set; }
		/// <summary>
		/// Gets the Hour as string.
		/// </summary>
		public string HourNumber { get; private set; }
		/// <summary>
		/// Returns a string representation of the HourItem.
		/// </summary>
		/// <returns>String representation of the HourItem.</returns>
		public override string ToString()
		{
			return HourNumber;
		}
	} 
	#endregion
	#region** MinuteItem
	/// <summary>
	/// Represents an item used to display the list of Minutes.
	/// </summary>
	class MinuteItem
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="MinuteItem"/> class.
		/// </summary>
		/// <param name="minuteNumber"></param>
		/// <param name="format"></param>
		public MinuteItem(int minuteNumber, string format)
		{
			Minute = minuteNumber;
			MinuteNumber = minuteNumber.ToString(format);
		}

		/// <summary>
		/// Gets the number of minutes.
		/// </summary>
		public int Minute { get; private set; }
		/// <summary>
		/// Gets the Minutes as String.
		/// </summary>
		public string MinuteNumber { get; private set; }
		/// <summary>
		/// Returns a string representation of the MinuteItem.
		/// </summary>
		/// <returns>String representation of the MinuteItem.</returns>
		public override string ToString()
		{
			return MinuteNumber;
		}
	}

	#endregion

	#region** AMPMItem
	/// <summary>
	/// Represents an item used to display the AM / PM as string representation.
	/// </summary>
	class AMPMItem
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="AMPMItem"/> class.
		/// </summary>
		/// <param name="AMPM"></param>
		public AMPMItem(string AMPM)
		{
			AMPMName = AMPM;
		}

		/// <summary>
		/// Gets the name of AM / PM properties.
		/// </summary>
		public string AMPMName { get; private set; }
		/// <summary>
		/// Returns a string representation of the AMPMItem.
		/// </summary>
		/// <returns>String representation of the AMPMItem.</returns>
		public override string ToString()
		{
			return AMPMName;
		}
	#endregion
	}
	/// <summary>
	/// Custom type converter that allows convert a DateTime to a string and 
	/// vice versa.
	/// </summary>
	public sealed class DateTimeTypeConverter : TypeConverter
	{
		/// <summary>
		/// Returns whether this converter can convert an object 
		/// of the given type to the type of this converter.
		/// </summary>
		/// <param name="context"> Specify the type descriptor context.</param>
		/// <param name="sourceType">Specifies the type to convert from.</param>
		/// <returns></returns>
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			if (sourceType == null)
				throw new ArgumentNullException("sourceType");
			return ((sourceType == typeof(string)) || 
				typeof(DateTime).IsAssignableFrom(sourceType) ||
				(sourceType == typeof(DateTime)));
		}

		/// <summary>
		/// Converts the given object to the type of this converter.
		/// </summary>
		/// <param name="context"></param>
		/// <param name="culture"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			if (value is DateTime)
				return (DateTime)value;
			if (value == null)
				throw new ArgumentNullException("value");
			
			string stringValue = value as string;
			if (!string.IsNullOrEmpty(stringValue))
			{
				// Strings parse with the invariant culture, not the culture argument, so text is
				// read the same on every phone.
				return DateTime.Parse(stringValue, CultureInfo.InvariantCulture);
			}
			// An empty string converts to null.
			return null;
		}

		/// <summary>
		/// Converts the given value object to the specified type, 
		/// using the specified context and culture information.
		/// </summary>
		/// <param name="context"></param>
		/// <param name="culture"></param>
		/// <param name="value"></param>
		/// <param name="destinationType"></param>
		/// <returns></returns>
		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, 
			object value, System.Type destinationType)
		{
			var innerValue = (DateTime?)value;
			if (destinationType == typeof(string))
			{
				if (innerValue.HasValue)			       
					return innerValue.Value.ToString("d", CultureInfo.InvariantCulture);
				return "";
			}
			return base.ConvertTo(context, culture, value, destinationType);
		}
	}
	/// <summary>
	/// Custom type converter that allows convert a Nullable DateTime to a string and 
	/// vice versa.
	/// </summary>
	public sealed class NullableDateTimeConverter : TypeConverter
	{
		/// <summary>
		/// Returns whether this converter can convert an object 
		/// of the given type to the type of this converter.
		/// </summary>
		/// <param name="context"> Specify the type descriptor context.</param>
		/// <param name="sourceType">Specifies the type to convert from.</param>
		/// <returns></returns>
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			if (sourceType == null)
				throw new ArgumentNullException("sourceType");
			return ((sourceType == typeof(string)) || 
				typeof(DateTime).IsAssignableFrom(sourceType) ||
				(sourceType == typeof(DateTime)));
		}
		/// <summary>
		/// Converts the given object to the type of this converter.
		/// </summary>
		/// <param name="context"></param>
		/// <param name="culture"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			if (value is DateTime)
				return (DateTime?)value;
			string strValue = value as string;
			// Null and empty strings both give an empty DateTime?; other strings parse with the
			// invariant culture.
			if (strValue != null || value == null)
				return !string.IsNullOrEmpty(strValue) ? new DateTime?(DateTime.Parse(strValue, CultureInfo.InvariantCulture)) : new DateTime?();
			if (value == null)
				throw new ArgumentNullException("value");
			return base.ConvertFrom(value);
		}
		/// <summary>
		/// Converts the given value object to the specified type, 
		/// using the specified context and culture information.
		/// </summary>
		/// <param name="context"></param>
		/// <param name="culture"></param>
		/// <param name="value"></param>
		/// <param name="destinationType"></param>
		/// <returns></returns>
		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			DateTime? nullable = (DateTime?)value;
			// A null value falls through to the base converter instead of giving an empty string.
			if (destinationType == typeof(string) && nullable.HasValue)
				return nullable.Value.ToString("d", CultureInfo.InvariantCulture);
			return base.ConvertTo(context, culture, value, destinationType);
		}
	}
}
