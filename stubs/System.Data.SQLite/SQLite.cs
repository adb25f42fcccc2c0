// A small stand-in for System.Data.SQLite, written for this project: the real library's native
// interop is Windows-only. It hands every call on to Mono's Mono.Data.Sqlite and holds only the
// members that the agent (002_Selrinor/src) calls.
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SQLite
{
    public class SQLiteConnection : IDisposable
    {
        private readonly SqliteConnection inner;

        public SQLiteConnection(string connectionString)
        {
            inner = new SqliteConnection(connectionString);
        }

        public void Open()
        {
            SQLiteException.Wrap(() => { inner.Open(); return 0; });
        }

        public SQLiteCommand CreateCommand()
        {
            return new SQLiteCommand(inner.CreateCommand());
        }

        public static void ClearAllPools()
        {
            SqliteConnection.ClearAllPools();
        }

        public void Dispose()
        {
            inner.Dispose();
        }
    }

    public class SQLiteCommand : IDisposable
    {
        private readonly SqliteCommand inner;

        internal SQLiteCommand(SqliteCommand command)
        {
            inner = command;
            Parameters = new SQLiteParameterCollection(command.Parameters);
        }

        public string CommandText
        {
            get { return inner.CommandText; }
            set { inner.CommandText = value; }
        }

        public SQLiteParameterCollection Parameters { get; private set; }

        public int ExecuteNonQuery()
        {
            return SQLiteException.Wrap(() => inner.ExecuteNonQuery());
        }

        public SQLiteDataReader ExecuteReader()
        {
            return new SQLiteDataReader(SQLiteException.Wrap(() => inner.ExecuteReader()));
        }

        public void Dispose()
        {
            inner.Dispose();
        }
    }

    public class SQLiteParameterCollection
    {
        private readonly SqliteParameterCollection inner;

        internal SQLiteParameterCollection(SqliteParameterCollection parameters)
        {
            inner = parameters;
        }

        public int Add(SQLiteParameter parameter)
        {
            return inner.Add(parameter.Inner);
        }
    }

    public class SQLiteParameter
    {
        internal readonly SqliteParameter Inner;

        public SQLiteParameter()
        {
            Inner = new SqliteParameter();
        }

        public SQLiteParameter(DbType dbType, object value)
        {
            // System.Data.SQLite stores a UInt64 as the same 64 bits in a signed integer;
            // Mono.Data.Sqlite would throw on values above Int64.MaxValue.
            if (dbType == DbType.UInt64 && value is ulong) {
                dbType = DbType.Int64;
                // For example, UInt64.MaxValue is bound as Int64 -1, which is the same 64 bits.
                value = unchecked((long)(ulong)value);
            }
            Inner = new SqliteParameter(dbType, value);
        }

        public object Value
        {
            get { return Inner.Value; }
            set { Inner.Value = value; }
        }
    }

    public class SQLiteDataReader : IDisposable
    {
        private readonly SqliteDataReader inner;

        internal SQLiteDataReader(SqliteDataReader reader)
        {
            inner = reader;
        }

        public bool Read()
        {
            return SQLiteException.Wrap(() => inner.Read());
        }

        public object this[int i]
        {
            get { return SQLiteException.Wrap(() => Value(i)); }
        }

        public object this[string name]
        {
            get { return SQLiteException.Wrap(() => Value(inner.GetOrdinal(name))); }
        }

        // Mono.Data.Sqlite gives a REAL column as float; System.Data.SQLite gives it as double.
        private object Value(int i)
        {
            if (!inner.IsDBNull(i) && string.Equals(inner.GetDataTypeName(i), "REAL", StringComparison.OrdinalIgnoreCase)) {
                return inner.GetDouble(i);
            }
            return inner[i];
        }

        public void Dispose()
        {
            inner.Dispose();
        }
    }

    public class SQLiteException : DbException
    {
        private readonly int resultCode;

        private SQLiteException(SqliteException e) : base(e.Message, e)
        {
            resultCode = (int)e.ErrorCode;
        }

        // The SQLite result code (e.g. 1 for SQLITE_ERROR), as in System.Data.SQLite.
        public override int ErrorCode
        {
            get { return resultCode; }
        }

        internal static T Wrap<T>(Func<T> call)
        {
            try {
                return call();
            } catch (SqliteException e) {
                throw new SQLiteException(e);
            }
        }
    }
}
