/*
 * Converts between UTF-8 bytes or strings and Json.NET tokens, reporting parse and serialize
 * failures through a ref FError and a null return instead of exceptions. Parse catches malformed
 * text, and Wrong supplies a type error when valid JSON has the wrong shape, such as an array
 * where an object is expected.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
    /// <summary>
    /// JSON to and from UTF-8 bytes; a parse failure becomes an FError.
    /// </summary>
    public static class JSONSerialization
    {
        public static JToken JTokenWithData(byte[] theData, ref FError error)
        {
            return Parse(Encoding.UTF8.GetString(theData), ref error);
        }

        public static JObject JObjectWithData(byte[] theData, ref FError error)
        {
            // If parsing failed, error is already set and Wrong keeps it; if the JSON parsed to
            // another type, Wrong sets the type error. Either way the result is null.
            return JTokenWithData(theData, ref error) as JObject ?? Wrong<JObject>(ref error);
        }

        public static JArray JArrayWithData(byte[] theData, ref FError error)
        {
            return JTokenWithData(theData, ref error) as JArray ?? Wrong<JArray>(ref error);
        }

        public static JObject JObjectWithString(string theString, ref FError error)
        {
            return Parse(theString, ref error) as JObject ?? Wrong<JObject>(ref error);
        }

        /// <summary>
        /// Not wrapped in try/catch, so a conversion failure throws to the caller.
        /// </summary>
        public static JObject JObjectWithDictionary(object theDictionary)
        {
            return JObject.FromObject(theDictionary);
        }

        public static byte[] DataWithObject(object theObject, ref FError error)
        {
            try {
                return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(theObject));
            } catch (Exception e) {
                error = new FError("JSONSerializationErrorDomain", -1, "failed to serialize JSON: " + e.Message);
                return null;
            }
        }

        private static JToken Parse(string theString, ref FError error)
        {
            try {
                return JToken.Parse(theString);
            } catch (Exception e) {
                error = new FError("JSONSerializationErrorDomain", -1, "invalid JSON: " + e.Message);
                return null;
            }
        }

        private static T Wrong<T>(ref FError error) where T : class
        {
            // Filled only when still null, so an error already set by Parse is not replaced.
            if (error == null) {
                error = new FError("JSONSerializationErrorDomain", -1, "unexpected JSON type, expected " + typeof(T).Name);
            }
            return null;
        }
    }
}
