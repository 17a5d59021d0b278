/*
 * Exercises the C1 date and time selectors on templated instances: each test picks a culture or a
 * control language, applies the default template, and checks the visible looping lists in column
 * order. Templated sets the thread's current culture before building the control, so the culture
 * has to be chosen first. The constructor makes an Application so templates can resolve, and
 * Dispose restores the culture saved at construction. Columns reads the selected item of each
 * visible list, so a hidden list, such as AM/PM in a 24-hour culture, drops out.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using C1.Phone;
using Xunit;

namespace PocketFtpServer.Tests
{
    /// <summary>
    /// The C1 date and time selectors as an app uses them on the phone stand-in: in the phone's culture, with
    /// their default template (Themes/generic.xaml), a value set by code and list items selected by a finger.
    /// </summary>
    public class C1SelectorTests : IDisposable
    {
        readonly CultureInfo _culture = CultureInfo.CurrentCulture;

        public C1SelectorTests()
        {
            // Only one Application can exist in a process, so a new one is made only when none is
            // current.
            if (Application.Current == null)
                new Application();
        }

        public void Dispose() => CultureInfo.CurrentCulture = _culture;

        static T Templated<T>(string culture) where T : Control, new()
        {
            CultureInfo.CurrentCulture = new CultureInfo(culture);
            var selector = new T();
            // ApplyTemplate returns true only when the template built its parts, and the Group
            // lists depend on those parts.
            Assert.True(selector.ApplyTemplate());
            return selector;
        }

        static string[] Columns(ILoopingListGroupOwner selector)
            => selector.Group.Where(l => l.Visibility == Visibility.Visible).OrderBy(Grid.GetColumn).Select(l => l.SelectedItem?.ToString()).ToArray();

        [Fact]
        public void DateSelector_SelectedDateSelectsItems_AndSelectedItemsMakeTheDate()
        {
            var date = Templated<C1DateSelector>("en-US");
            date.SelectedDate = new DateTime(2023, 3, 15);
            Assert.Equal(new[] { "March", "15", "2023" }, Columns(date));
            // Group[2] is the day list and holds 31 entries for March.
            Assert.Equal(31, date.Group[2].Items.Count);

            // Index 19 is zero-based, so it selects day 20 while month and year stay the same.
            date.Group[2].SelectedIndex = 19;
            Assert.Equal(new DateTime(2023, 3, 20), date.SelectedDate);
            // Group[0] holds the years; choosing another year keeps the month and day.
            date.Group[0].SelectedItem = date.Group[0].Items.Cast<object>().First(y => y.ToString() == "2024");
            Assert.Equal(new DateTime(2024, 3, 20), date.SelectedDate);
        }

        [Fact]
        public void DateSelector_OtherMonth_FitsTheDaysAndKeepsAValidDay()
        {
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            // A date set before the template exists must still show in the lists once the template
            // is applied.
            var date = new C1DateSelector { SelectedDate = new DateTime(2023, 2, 10) };
            date.ApplyTemplate();
            date.SelectedDate = new DateTime(2023, 1, 31);
            Assert.Equal(new[] { "January", "31", "2023" }, Columns(date));

            // Group[1] is the month list; moving from day 31 to February clamps the day to 28 and
            // shrinks the day list to 28 items.
            date.Group[1].SelectedIndex = 1;

            Assert.Equal(new DateTime(2023, 2, 28), date.SelectedDate);
            Assert.Equal(28, date.Group[2].Items.Count);
            Assert.Equal(new[] { "February", "28", "2023" }, Columns(date));

            // Set by code from day 31 to a month of 30 days.
            date.SelectedDate = new DateTime(2023, 3, 31);
            // Going from a 31st to a day that exists in a 30-day month must keep the given day
            // rather than clamp it.
            date.SelectedDate = new DateTime(2023, 4, 15);
            Assert.Equal(new DateTime(2023, 4, 15), date.SelectedDate);
            Assert.Equal(new[] { "April", "15", "2023" }, Columns(date));
        }

        [Fact]
        public void DateSelector_ColumnsAndNamesFollowTheCulture()
        {
            var german = Templated<C1DateSelector>("de-DE");
            german.SelectedDate = new DateTime(2023, 1, 5);
            // German orders the columns day, month, year, with a zero-padded day and the full
            // month name, and ToString gives the culture's short date.
            Assert.Equal(new[] { "05", "Januar", "2023" }, Columns(german));
            Assert.Equal("05.01.2023", german.ToString());

            var japanese = Templated<C1DateSelector>("ja-JP");
            japanese.SelectedDate = new DateTime(2023, 1, 5);
            Assert.Equal(new[] { "2023", "1月", "05" }, Columns(japanese));
        }

        [Fact]
        public void TimeSelector_TwelveHourCultureShowsAmPm_TwentyFourHourCultureDoesNot()
        {
            var english = Templated<C1TimeSelector>("en-US");
            english.SelectedTime = new TimeSpan(13, 45, 0);
            // 13:45 shows as 1 PM in a 12-hour culture, whose hour list has 12 items; selecting
            // index 0 of Group[2] (AM) moves the time 12 hours back, to 1:45.
            Assert.Equal(new[] { "1", "45", "PM" }, Columns(english));
            Assert.Equal(12, english.Group[0].Items.Count);
            english.Group[2].SelectedIndex = 0;
            Assert.Equal(new TimeSpan(1, 45, 0), english.SelectedTime);

            var german = Templated<C1TimeSelector>("de-DE");
            german.SelectedTime = new TimeSpan(13, 45, 0);
            // German hides the AM/PM list, leaving two columns; minute index 5 gives 5 minutes
            // past the hour.
            Assert.Equal(new[] { "13", "45" }, Columns(german));
            german.Group[1].SelectedIndex = 5;
            Assert.Equal(new TimeSpan(13, 5, 0), german.SelectedTime);
        }

        [Fact]
        public void Selectors_LanguageSetOnTheControl_ListsFollowIt()
        {
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            // The control's Language overrides the thread's en-US culture for both column order
            // and names.
            var date = new C1DateSelector { Language = XmlLanguage.GetLanguage("de-DE") };
            var time = new C1TimeSelector { Language = XmlLanguage.GetLanguage("de-DE") };
            date.ApplyTemplate();
            time.ApplyTemplate();

            date.SelectedDate = new DateTime(2023, 1, 5);
            time.SelectedTime = new TimeSpan(13, 45, 0);

            Assert.Equal(new[] { "05", "Januar", "2023" }, Columns(date));
            Assert.Equal(new[] { "13", "45" }, Columns(time));
        }

        [Fact]
        public void TimeSelector_LanguageNoCultureCanBeBuiltFrom_FallsBackToEnUs()
        {
            CultureInfo.CurrentCulture = new CultureInfo("ja-JP");
            // A language tag that no CultureInfo accepts falls back to en-US, so the AM/PM list
            // holds English designators even under ja-JP.
            var time = new C1TimeSelector { Language = XmlLanguage.GetLanguage("no culture!") };
            time.ApplyTemplate();

            Assert.Equal(new[] { "AM", "PM" }, time.Group[2].Items.Cast<object>().Select(i => i.ToString()));
        }
    }
}
