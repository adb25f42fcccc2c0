/*
 * Wraps a SQLiteDataReader and turns its boxed column values into .NET types, by column name or by
 * zero-based index. Call Next before reading each row. The getters unbox to one exact type, so any
 * other stored type throws InvalidCastException beyond the few conversions each helper makes.
 * Disposing the wrapper disposes the reader.
 */
using System;
using System.Data.SQLite;


namespace Selrinor
{
    public class HSResultSet: IDisposable
    {
        private SQLiteDataReader reader;
        
        public HSResultSet (SQLiteDataReader theReader)
        {
            reader = theReader;
        }
 
        public bool Next ()
        {
            // Returns false once the rows run out; there is no current row before the first call.
            return reader.Read();
        }

        public bool IsNullForColumn (string colName)
        {
            return (reader [colName] is DBNull);
        }

        public bool IsNullForColumnIndex (int index)
        {
            return (reader [index] is DBNull);
        }
        
        public UInt64 GetUInt64ForColumn (string colName)
        {
            return UInt64Value (reader [colName]);
        }
        
        public UInt64 GetUInt64ForColumnIndex (int index)
        {
            return UInt64Value (reader [index]);
        }

        private UInt64 UInt64Value (object value)
        {
            if (value is Int64) {
                // SQLite returns integers as Int64. In an unchecked context a negative value
                // wraps, so -1 reads as 18446744073709551615, and DBNull fails the final cast.
                return (UInt64)((Int64)value);
            }
            return (UInt64)value;
        }
        
        public int GetIntForColumn (string colName)
        {
            return IntValue (reader [colName]);
        }
        
        public int GetIntForColumnIndex (int index)
        {
            return IntValue (reader [index]);
        }

        private int IntValue (object value)
        {
            if (value is Int64) {
                // The Int64 is cut to its low 32 bits, so 4294967297 reads as 1; DBNull is not
                // handled and throws.
                return (int)((Int64)value);
            }
            return (int)value;
        }
        
        public Int64 GetLongForColumn (string colName)
        {
            return LongValue (reader [colName]);
        }
        
        public Int64 GetLongForColumnIndex (int index)
        {
            return LongValue (reader [index]);
        }

        private Int64 LongValue (object value)
        {
            // DBNull reads as 0, so a NULL and a stored 0 look the same; use IsNullForColumn to
            // tell them apart.
            if (value is DBNull) {
                return 0;
            }
            return (Int64)value;
        }
        
        public double GetDoubleForColumn (string colName)
        {
            return DoubleValue (reader [colName]);
        }
        
        public double GetDoubleForColumnIndex (int index)
        {
            return DoubleValue (reader [index]);
        }

        private double DoubleValue (object value)
        {
            if (value is DBNull) {
                return 0;
            }
            // Only a boxed double unboxes here; an integer value arrives as Int64 and throws
            // InvalidCastException.
            return (double)value;
        }

        public bool GetBoolForColumn (string colName)
        {
            return BoolValue (reader [colName]);
        }

        public bool GetBoolForColumnIndex (int index)
        {
            return BoolValue (reader [index]);
        }
        
        /// <summary>
        /// Accepts only DBNull, a boxed int, a boxed Int64 or a boxed bool.
        /// </summary>
        private bool BoolValue (object value)
        {
            if (value is DBNull) {
                return false;
            }
            if (value is Int64) {
                // Any nonzero integer is true, for example 2 or -1.
                return ((Int64)value != 0);
            }
            if (value is int) {
                int i = (int)value;
                return (i != 0);
            }
            return (bool)value;
        }
        
        public string GetStringForColumn (string colName)
        {
            return StringValue (reader [colName]);
        }
        
        public string GetStringForColumnIndex (int index)
        {
            return StringValue (reader [index]);
        }
        
        private string StringValue (object value)
        {
            // DBNull becomes null; any non-string value throws on the cast.
            if (value is DBNull) {
                return null;
            }
            return (string)value;
        }
        
            
        
        #region IDisposable implementation
        
        public void Dispose ()
        {
            Dispose (true);
            GC.SuppressFinalize (this);
        }
        
        #endregion
        
        ~HSResultSet ()
        {
            Dispose (false);
        }
        
        protected virtual void Dispose (bool disposing)
        {
            if (disposing) {
                // Get rid of managed resources...
                if (reader != null) {
                    // The finalizer passes false and releases nothing; only Dispose frees the
                    // reader.
                    reader.Dispose ();
                    reader = null;
                }
            }
        }                
    }
}
