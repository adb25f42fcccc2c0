/*
 * Typed lookups and conditional writes over generic dictionaries, used as extension methods. Each
 * getter returns the caller's default when the key is absent or when the stored value has another
 * runtime type.
 */
using System;
using System.Collections.Generic;

namespace Selrinor
{
    public static class Dictionaries
    {
        public static string GetStringValue<TK, TV>(this IDictionary<TK, TV> dict, TK key, string defaultValue)
        {
            if (dict.ContainsKey(key))
            {
                object value = dict[key];
                if (value is string)
                {
                    return (string)value;
                }
            }
            return defaultValue;
        }

        public static int GetIntValue<TK, TV>(this IDictionary<TK, TV> dict, TK key, int defaultValue)
        {
            if (dict.ContainsKey(key))
            {
                object value = dict[key];
                // Only a boxed int or long matches. A long is narrowed by a cast, and other
                // numeric types, such as short or UInt32, fall back to the default.
                if (value is int)
                {
                    return (int)value;
                }
                if (value is long)
                {
                    return (int)(long)value;
                }
            }
            return defaultValue;
        }

        public static double GetDoubleValue<TK, TV>(this IDictionary<TK, TV> dict, TK key, double defaultValue)
        {
            if (dict.ContainsKey(key))
            {
                object value = dict[key];
                // Only double and Single match, so a stored integer yields the default rather than
                // being converted.
                if (value is double)
                {
                    return (double)value;
                }
                if (value is Single)
                {
                    return (double)(Single)value;
                }
            }
            return defaultValue;
        }

        public static Boolean GetBoolValue<TK, TV>(this IDictionary<TK, TV> dict, TK key, Boolean defaultValue)
        {
            if (dict.ContainsKey(key))
            {
                object value = dict[key];
                if (value is Boolean)
                {
                    return (Boolean)value;
                }
            }
            return defaultValue;
        }

        public static void SetIfNotNil<TK, TV>(this IDictionary<TK, TV> dict, TK key, TV value)
        {
            // A null value leaves any existing entry for the key in place rather than removing it.
            if (value != null)
            {
                dict[key] = value;
            }
        }

        public static void SetDate(this IDictionary<string, object> dict, string key, DateTime? value)
        {
            if (value != null)
            {
                // Stored as seconds since 1970 in a double, the form that
                // Dates.UtcDateWithTimeIntervalSince1970 reads back.
                double dateValue = Dates.TimeIntervalSince1970(value.Value);
                dict[key] = dateValue;
            }
        }
    }
}
