/*
 * Holds string-keyed extra values for an FError and moves them through two formats. The binary
 * form, written by WriteToStream and read by Init(Stream), is a UInt32 count followed by entries
 * of key, a string flag, and either a string or a UInt32, so it carries only string and int
 * values. Init(JObject) accepts plain JSON scalars or typed objects and stores long, double,
 * float, DateTime, Uri, string and nested FError values. The typed getters return a default
 * instead of failing when a key is absent or holds another type.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

namespace Selrinor
{
    public class UserInfo
    {
        /// <summary>
        /// Tags read from the type field of an object-valued JSON entry; Unknown and any unlisted
        /// number make Init(JObject) throw.
        /// </summary>
        public enum UserInfoValueType
        {
            String = 1,
            Number = 2,
            URL = 3,
            Error = 4,
            Unknown = 5
        }

        /// <summary>
        /// Returns null when any read fails.
        /// </summary>
        public static UserInfo NewUserInfo(Stream theStream, ref FError error)
        {
            return new UserInfo().Init(theStream, ref error);
        }

        public static UserInfo NewUserInfo(JObject theJSON)
        {
            return new UserInfo().Init(theJSON);
        }

        /// <summary>
        /// Exposed directly through Values and ToJSON, so outside code can change the entries.
        /// </summary>
        private Dictionary<string, object> _values = new Dictionary<string, object>();

        public UserInfo()
        {
        }

        UserInfo Init(Stream theStream, ref FError error)
        {
            UInt32 count = 0;
            if (!IntegerIO.ReadUInt32(ref count, theStream, ref error))
            {
                return null;
            }
            // Add throws ArgumentException if the stream repeats a key.
            for (UInt32 i = 0; i < count; i++)
            {
                string key = null;
                if (!StringIO.Read(ref key, theStream, ref error))
                {
                    return null;
                }
                Boolean isString = false;
                if (!BooleanIO.Read(ref isString, theStream, ref error))
                {
                    return null;
                }
                if (isString)
                {
                    string value = null;
                    if (!StringIO.Read(ref value, theStream, ref error))
                    {
                        return null;
                    }
                    _values.Add(key, value);
                }
                else
                {
                    UInt32 intval = 0;
                    if (!IntegerIO.ReadUInt32(ref intval, theStream, ref error))
                    {
                        return null;
                    }
                    // Stored as int, the type WriteToStream writes and GetInt reads; the UInt32
                    // bit pattern is restored to its signed value.
                    _values.Add(key, unchecked((int)intval));
                }
            }

            return this;
        }

        public UserInfo Init(JObject theJSON)
        {
            foreach (JProperty prop in theJSON.Properties())
            {
                string key = prop.Name;
                // Keys named domain or code are skipped, so they never appear in the result.
                if (key.Equals("domain") || key.Equals("code"))
                {
                    continue;
                }
                if (prop.Value is JValue)
                {
                    JValue val = prop.Value as JValue;
                    if (val.Type == JTokenType.String)
                    {
                        _values[key] = val.Value as string;
                    }
                    else if (val.Type == JTokenType.Integer)
                    {
                        // Plain JSON integers become long, so GetInt returns 0 for them while
                        // GetLong returns the value, and WriteToStream throws on them.
                        _values[key] = (long)val.Value;
                    }
                    else if (val.Type == JTokenType.Float)
                    {
                        _values[key] = (double)val.Value;
                    }
                    else if (val.Type == JTokenType.Date)
                    {
                        _values[key] = val.Value as DateTime?;
                    }
                    else
                    {
                        // JSON null, booleans and other scalar types are rejected.
                        throw new Exception("unexpected prop value type for '" + key + "': " + val);
                    }
                }
                else if (prop.Value is JObject)
                {
                    JObject valueJSON = prop.Value as JObject;
                    // Object values must carry an integer type and a value field:
                    // {"type":2,"value":5} stores the long 5, while type 3 builds a Uri from a
                    // string value.
                    UserInfoValueType type = (UserInfoValueType)valueJSON["type"].Value<int>();
                    JToken value = valueJSON["value"];
                    if (type == UserInfoValueType.URL)
                    {
                        _values[key] = new Uri(value.Value<string>());
                    }
                    else if (type == UserInfoValueType.Error)
                    {
                        _values[key] = FError.NewFError(value as JObject);
                    }
                    else if (type == UserInfoValueType.Number)
                    {
                        JValue jval = value as JValue;
                        if (jval.Type == JTokenType.Integer)
                        {
                            _values[key] = jval.Value<long>();
                        }
                        else if (jval.Type == JTokenType.Float)
                        {
                            // Typed fractional numbers are stored as float, unlike plain JSON
                            // floats, which become double.
                            _values[key] = jval.Value<float>();
                        }
                        else
                        {
                            throw new Exception("unknown type for number value " + jval);
                        }
                    }
                    else if (type == UserInfoValueType.String)
                    {
                        _values[key] = value.Value<string>();
                    }
                    else
                    {
                        throw new Exception("unknown user info value type " + type);
                    }
                }
                else
                {
                    // Arrays and other token kinds are rejected.
                    throw new Exception("unknown value type " + prop.Value.Type);
                }
            }

            return this;
        }

        public Dictionary<string, object> Values
        {
            get
            {
                return _values;
            }
        }

        public void Clear()
        {
            _values.Clear();
        }

        public void Put(string key, string value)
        {
            _values[key] = value;
        }

        /// <summary>
        /// Stores a boxed int, the only numeric type that WriteToStream and GetInt accept.
        /// </summary>
        public void Put(string key, int value)
        {
            _values[key] = value;
        }

        /// <summary>
        /// Stores any object, but WriteToStream later throws for anything other than an int or a
        /// string.
        /// </summary>
        public void Put(string key, object value)
        {
            _values[key] = value;
        }

        public bool ContainsKey(string key)
        {
            return _values.ContainsKey(key);
        }

        /// <summary>
        /// Returns false when the key is missing or holds a non-Boolean; the indexer's
        /// KeyNotFoundException covers the missing case.
        /// </summary>
        public Boolean GetBool(string key)
        {
            Boolean result = false;
            try
            {
                object val = _values[key];
                if (val != null && val is Boolean)
                {
                    result = (Boolean)val;
                }
            }
            catch (KeyNotFoundException)
            {
            }

            return result;
        }

        /// <summary>
        /// Only a boxed int matches: a long 7 from JSON yields 0 here and 7 from GetLong.
        /// </summary>
        public int GetInt(string key)
        {
            int result = 0;
            try
            {
                object val = _values[key];
                if (val != null && val is int)
                {
                    result = (int)val;
                }
            }
            catch (KeyNotFoundException)
            {
            }

            return result;
        }

        public long GetLong(string key)
        {
            long result = 0;
            try
            {
                object val = _values[key];
                if (val != null && val is long)
                {
                    result = (long)val;
                }
            }
            catch (KeyNotFoundException)
            {
            }

            return result;
        }

        /// <summary>
        /// Neither Init path stores UInt64, so a value is found only if it came in through
        /// Put(object) or Values.
        /// </summary>
        public UInt64 GetULong(string key)
        {
            UInt64 result = 0;
            try
            {
                object val = _values[key];
                if (val != null && val is UInt64)
                {
                    result = (UInt64)val;
                }
            }
            catch (KeyNotFoundException)
            {
            }

            return result;
        }

        /// <summary>
        /// Null for a missing key or a non-string value.
        /// </summary>
        public string GetString(string key)
        {
            string result = null;
            if (_values.ContainsKey(key))
            {
                object value = _values[key];
                if (value is string)
                {
                    result = (string)value;
                }
            }
            return result;
        }

        /// <summary>
        /// The string flag is written before the value type is checked, so an unsupported value
        /// throws after its key and flag are already in the stream. Ints go out as their UInt32 bit
        /// pattern, so -1 is written as 4294967295, which Init(Stream) turns back into -1.
        /// </summary>
        public void WriteToStream(MemoryStream theStream)
        {
            IntegerIO.WriteUInt32((UInt32)_values.Count, theStream);
            foreach (string key in _values.Keys)
            {
                StringIO.Write(key, theStream);
                object value = _values[key];
                Boolean isString = value is string;
                BooleanIO.Write(isString, theStream);
                if (value is int)
                {
                    IntegerIO.WriteUInt32((UInt32)(int)value, theStream);
                }
                else if (value is string)
                {
                    StringIO.Write((string)value, theStream);
                }
                else
                {
                    throw new Exception("unexpected UserInfo value: " + value);
                }
            }
        }

        /// <summary>
        /// Returns the live dictionary itself, which FError.ToJSON embeds as its userInfo.
        /// </summary>
        public Dictionary<string, object> ToJSON()
        {
            return _values;
        }
    }
}
