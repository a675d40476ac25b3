// Part of the stand-in for Microsoft SQL Server Compact 4.0 (System.Data.SqlServerCe) over SQLite; see SqlCeConnection.cs.
using System.Collections;
using System.Data.SqlTypes;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// Wraps the SQLite reader. SQLite hands back long, double, string or byte[]; every getter
    /// converts to the type asked for, and GetValue to the type the column was declared with.
    /// </summary>
    public sealed class SqlCeDataReader : DbDataReader
    {
        private readonly SqliteDataReader inner;
        private readonly SqliteCommand command;
        private readonly SqlCeConnection closeWith;
        private bool onRow;

        internal SqlCeDataReader(SqliteDataReader inner, SqliteCommand command, SqlCeConnection closeWith)
        {
            this.inner = inner;
            this.command = command;
            this.closeWith = closeWith;
        }

        public override int Depth => 0;

        public override int FieldCount => inner.FieldCount;

        public override bool HasRows => inner.HasRows;

        public override bool IsClosed => inner.IsClosed;

        public override int RecordsAffected => inner.RecordsAffected;

        public override object this[int ordinal] => GetValue(ordinal);

        public override object this[string name] => GetValue(GetOrdinal(name));

        public override bool Read() => onRow = inner.Read();

        public override bool NextResult()
        {
            onRow = false;
            return inner.NextResult();
        }

        public override void Close()
        {
            if (inner.IsClosed)
                return;
            inner.Close();
            command.Dispose();
            closeWith?.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }

        public override string GetName(int ordinal) => inner.GetName(ordinal);

        public override int GetOrdinal(string name) => inner.GetOrdinal(name);

        public override string GetDataTypeName(int ordinal) => inner.GetDataTypeName(ordinal) ?? string.Empty;

        public override Type GetFieldType(int ordinal)
        {
            var type = SqlCeDialect.ClrTypeOf(inner.GetDataTypeName(ordinal));
            if (type != null)
                return type;
            // An expression has no declared type; its value tells.
            var raw = onRow ? Raw(ordinal) : DBNull.Value;
            return raw is DBNull ? inner.GetFieldType(ordinal) : raw.GetType();
        }

        public override bool IsDBNull(int ordinal) => inner.IsDBNull(ordinal);

        public override object GetValue(int ordinal)
        {
            var raw = Raw(ordinal);
            var type = SqlCeDialect.ClrTypeOf(inner.GetDataTypeName(ordinal));
            return raw is DBNull || type == null ? raw : SqlCeDialect.FromSqlite(raw, type);
        }

        public override int GetValues(object[] values)
        {
            var n = Math.Min(values.Length, FieldCount);
            for (var i = 0; i < n; i++)
                values[i] = GetValue(i);
            return n;
        }

        public override bool GetBoolean(int ordinal) => Get<bool>(ordinal);

        public override byte GetByte(int ordinal) => Get<byte>(ordinal);

        public override char GetChar(int ordinal) => Get<char>(ordinal);

        public override DateTime GetDateTime(int ordinal) => Get<DateTime>(ordinal);

        public override decimal GetDecimal(int ordinal) => Get<decimal>(ordinal);

        public override double GetDouble(int ordinal) => Get<double>(ordinal);

        public override float GetFloat(int ordinal) => Get<float>(ordinal);

        public override Guid GetGuid(int ordinal) => Get<Guid>(ordinal);

        public override short GetInt16(int ordinal) => Get<short>(ordinal);

        public override int GetInt32(int ordinal) => Get<int>(ordinal);

        public override long GetInt64(int ordinal) => Get<long>(ordinal);

        public override string GetString(int ordinal) => Get<string>(ordinal);

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            var bytes = Get<byte[]>(ordinal);
            if (buffer == null)
                return bytes.Length;
            var count = (int)Math.Max(0, Math.Min(length, bytes.Length - dataOffset));
            Array.Copy(bytes, dataOffset, buffer, bufferOffset, count);
            return count;
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            var chars = Get<string>(ordinal).ToCharArray();
            if (buffer == null)
                return chars.Length;
            var count = (int)Math.Max(0, Math.Min(length, chars.Length - dataOffset));
            Array.Copy(chars, dataOffset, buffer, bufferOffset, count);
            return count;
        }

        public override IEnumerator GetEnumerator() => new DbEnumerator(this, closeWith != null);

        /// <summary>
        /// The schema table is SQLite's own, so its types follow SQLite's mapping and need not
        /// match GetFieldType here, unlike the real reader's.
        /// </summary>
        public override DataTable GetSchemaTable() => inner.GetSchemaTable();

        private object Raw(int ordinal)
        {
            try
            {
                return inner.GetValue(ordinal);
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException)
            {
                // The value does not fit the declared column type; fall back to its text.
                return inner.GetString(ordinal);
            }
        }

        private T Get<T>(int ordinal)
        {
            var raw = Raw(ordinal);
            if (raw is DBNull)
                throw new SqlNullValueException("Data is Null. This method or property cannot be called on Null values.");
            return (T)SqlCeDialect.FromSqlite(raw, typeof(T));
        }
    }
}
