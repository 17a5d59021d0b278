using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using C1.Phone;

// The date and time selectors on the phone stand-in, in the phone's culture (argument, default en-US):
// each takes its default template, gets a date or time, then one list item is selected as a finger would.
class Program
{
    // The lists in the order the selectors apply their templates (their Group).
    static readonly string[] DateLists = { "YearsList", "MonthsList", "DaysList" };
    static readonly string[] TimeLists = { "HoursList", "MinutesList", "AMPMList" };

    static void Main(string[] args)
    {
        CultureInfo.CurrentCulture = new CultureInfo(args.Length > 0 ? args[0] : "en-US");
        new Application();

        var date = new C1DateSelector { FirstYear = 1900, LastYear = 2100 };
        date.ApplyTemplate();
        date.SelectedDate = new DateTime(2024, 1, 31);
        Print("date", date.SelectedDate.ToString("yyyy-MM-dd") + " (" + date + ")", date, DateLists);
        date.Group[1].SelectedIndex = 1;
        Print("month February selected, date", date.SelectedDate.ToString("yyyy-MM-dd") + " (" + date + ")", date, DateLists);

        var time = new C1TimeSelector();
        time.ApplyTemplate();
        time.SelectedTime = new TimeSpan(13, 45, 0);
        Print("time", time.SelectedTime.ToString(), time, TimeLists);
        time.Group[1].SelectedIndex = 5;
        Print("minute 05 selected, time", time.SelectedTime.ToString(), time, TimeLists);
    }

    static void Print(string what, string value, ILoopingListGroupOwner selector, string[] names)
    {
        Console.WriteLine(what + ": " + value);
        var shown = selector.Group.Select((l, i) => new { l, name = names[i] }).Where(p => p.l.Visibility == Visibility.Visible).OrderBy(p => Grid.GetColumn(p.l));
        Console.WriteLine("  columns: " + string.Join(" | ", shown.Select(p => p.name + " = " + p.l.SelectedItem + " (" + p.l.Items.Count + " items)")));
    }
}
