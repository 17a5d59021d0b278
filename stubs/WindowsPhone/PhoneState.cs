// The stand-in's own state that the device (stubs/PhoneDevice) reads: what is open over the page (popups,
// context menus, message boxes, in the order they opened), what the stand-ins were asked to do that the
// person should see (Notify), and the exceptions the app left unhandled. Not a type of the phone.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;

[assembly: InternalsVisibleTo("PhoneDevice")]

namespace WindowsPhone
{
    internal static class PhoneState
    {
        static readonly object Lock = new object();
        static readonly List<object> OpenItems = new List<object>();
        static readonly List<string> NoticeList = new List<string>();
        static readonly List<Exception> UnhandledList = new List<Exception>();

        /// <summary>Popups, context menus, custom message boxes and MessageBox requests shown over the page.</summary>
        internal static List<object> Open { get { lock (Lock) return new List<object>(OpenItems); } }

        internal static void SetOpen(object item, bool open)
        {
            lock (Lock)
            {
                OpenItems.Remove(item);
                if (open)
                    OpenItems.Add(item);
            }
        }

        /// <summary>Tells the person at the device what the app asked of the phone (a task, a launcher...).</summary>
        internal static void Notify(string text) { lock (Lock) NoticeList.Add(text); }

        internal static void Unhandled(Exception ex) { lock (Lock) UnhandledList.Add(ex); }

        /// <summary>The notices and unhandled exceptions since the last call.</summary>
        internal static List<string> TakeNotices()
        {
            lock (Lock)
            {
                var all = new List<string>(NoticeList);
                foreach (var ex in UnhandledList)
                    all.Add("unhandled exception: " + ex);
                NoticeList.Clear();
                UnhandledList.Clear();
                return all;
            }
        }

        internal static void Reset()
        {
            lock (Lock)
            {
                OpenItems.Clear();
                NoticeList.Clear();
                UnhandledList.Clear();
            }
        }
    }
}
