/*
 * Reads typed values from a string-keyed dictionary of objects and falls back to a default when
 * the key is absent or the value does not convert. Each method calls ContainsKey first, so the
 * dictionary itself must not be null.
 */
using System;
using System.Collections.Generic;

namespace SkyDriveClient.HelperClasses
{
    public static class DictReader
    {
        public static string GetString(IDictionary<string, object> dict, string key)
        {
            string value;
            if (dict.ContainsKey(key))
            {
                // A present value that is not a string, such as a boxed number, gives null here,
                // while a missing key gives the empty string.
                value = dict[key] as String;
            }
            else
            {
                value = "";
            }

            return value;
        }

        public static bool GetBool(IDictionary<string, object> dict, string key)
        {
            bool value;
            if (dict.ContainsKey(key))
            {
                // A boxed bool or its text parses; bad text leaves the TryParse result of false.
                bool.TryParse(Convert.ToString(dict[key]), out value);
            }
            else
            {
                value = false;
            }

            return value;
        }

        public static int GetInt(IDictionary<string, object> dict, string key)
        {
            int value;
            if (dict.ContainsKey(key))
            {
                // A boxed number or its text parses; unparsable text gives 0.
                int.TryParse(Convert.ToString(dict[key]), out value);
            }
            else
            {
                value = 0;
            }

            return value;
        }

        public static long GetLong(IDictionary<string, object> dict, string key)
        {
            long value;
            if (dict.ContainsKey(key))
            {
                try
                {
                    // Boxed numbers and numeric text both convert, e.g. the string "1024" or the
                    // double 1024.0 gives 1024; any conversion failure, overflow included, is
                    // caught below.
                    value = Convert.ToInt64(dict[key]);
                }
                catch (Exception)
                {
                    value = 0;
                }
            }
            else
            {
                value = 0;
            }

            return value;
        }

        public static DateTime GetDate(IDictionary<string, object> dict, string key)
        {
            DateTime value;
            if (dict.ContainsKey(key))
            {
                // Only a string value can parse; a value of any other type becomes null and fails.
                bool success = DateTime.TryParse(dict[key] as string, out value);
                if (!success)
                {
                    // An unreadable date becomes the current local time, unlike a missing key,
                    // which yields DateTime.MinValue.
                    value = DateTime.Now;
                }
            }
            else
            {
                value = DateTime.MinValue;
            }

            return value;
        }
    }
}
