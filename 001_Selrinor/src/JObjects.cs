/*
 * Extension methods read a typed value from a JSON object by key, all through Get, which treats a
 * null object, a missing key and an explicit JSON null alike. The plain forms then fall back to 0,
 * false or null, while the OrNull forms keep absent apart from zero. Conversion is left to
 * JToken.Value<T>, so a present value of an unexpected kind is not handled here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
    /// <summary>
    /// Typed reads from the agent's JSON: a missing or null key gives the type's default (null
    /// for the nullable forms).
    /// </summary>
    public static class JObjects
    {
        private static JToken Get(JToken theJSON, string theKey)
        {
            JToken value = theJSON == null ? null : theJSON[theKey];
            // Folding JSON null into C# null here means {"n": null} and {} give the same result in
            // every reader below.
            return value == null || value.Type == JTokenType.Null ? null : value;
        }

        public static string StringValue(this JToken theJSON, string theKey)
        {
            JToken value = Get(theJSON, theKey);
            return value == null ? null : value.Value<string>();
        }

        public static bool BoolValue(this JToken theJSON, string theKey)
        {
            JToken value = Get(theJSON, theKey);
            // Gives false both when the key is absent and when it holds false.
            return value != null && value.Value<bool>();
        }

        public static int IntValue(this JToken theJSON, string theKey)
        {
            JToken value = Get(theJSON, theKey);
            return value == null ? 0 : value.Value<int>();
        }

        public static int? IntValueOrNull(this JToken theJSON, string theKey)
        {
            JToken value = Get(theJSON, theKey);
            return value == null ? (int?)null : value.Value<int>();
        }

        public static long LongValue(this JToken theJSON, string theKey)
        {
            // Goes through LongValueOrNull so there is one conversion path; absent becomes 0.
            return LongValueOrNull(theJSON, theKey) ?? 0;
        }

        public static long? LongValueOrNull(this JToken theJSON, string theKey)
        {
            JToken value = Get(theJSON, theKey);
            return value == null ? (long?)null : value.Value<long>();
        }

        public static ulong ULongValue(this JToken theJSON, string theKey)
        {
            JToken value = Get(theJSON, theKey);
            return value == null ? 0 : value.Value<ulong>();
        }

        public static uint UInt32Value(this JToken theJSON, string theKey)
        {
            JToken value = Get(theJSON, theKey);
            return value == null ? 0 : value.Value<uint>();
        }

        public static ushort UInt16Value(this JToken theJSON, string theKey)
        {
            JToken value = Get(theJSON, theKey);
            return value == null ? (ushort)0 : value.Value<ushort>();
        }

        public static double DoubleValue(this JToken theJSON, string theKey)
        {
            return DoubleValueOrNull(theJSON, theKey) ?? 0;
        }

        public static double? DoubleValueOrNull(this JToken theJSON, string theKey)
        {
            JToken value = Get(theJSON, theKey);
            return value == null ? (double?)null : value.Value<double>();
        }

        // Dates travel as seconds since 1970 (Dictionaries.SetDate).
        public static DateTime? DateValue(this JToken theJSON, string theKey)
        {
            double? seconds = DoubleValueOrNull(theJSON, theKey);
            // The seconds are read as a double, so fractional seconds are kept.
            return seconds == null ? (DateTime?)null : Dates.UtcDateWithTimeIntervalSince1970(seconds.Value);
        }

        public static List<string> StringListValue(this JToken theJSON, string theKey)
        {
            JToken value = Get(theJSON, theKey);
            // A missing list gives a new empty list, not null, so callers can iterate at once;
            // each element is converted with Value<string>.
            return value == null ? new List<string>() : value.Select(t => t.Value<string>()).ToList();
        }

        public static Dictionary<string, object> DictionaryValue(this JToken theJSON, string theKey)
        {
            JToken value = Get(theJSON, theKey);
            // Unlike the list reader, an absent dictionary gives null.
            return value == null ? null : value.ToObject<Dictionary<string, object>>();
        }
    }
}
