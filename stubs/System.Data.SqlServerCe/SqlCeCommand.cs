// Part of the stand-in for Microsoft SQL Server Compact 4.0 (System.Data.SqlServerCe) over SQLite; see SqlCeConnection.cs.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeCommand : DbCommand
    {
        private readonly SqlCeParameterCollection parameters = new SqlCeParameterCollection();

        public SqlCeCommand()
        {
        }

        public SqlCeCommand(string commandText) : this()
        {
            CommandText = commandText;
        }

        public SqlCeCommand(string commandText, SqlCeConnection connection) : this(commandText)
        {
            Connection = connection;
        }

        public override string CommandText { get; set; } = string.Empty;

        public override int CommandTimeout { get; set; }

        public override CommandType CommandType { get; set; } = CommandType.Text;

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        public new SqlCeConnection Connection { get; set; }

        public new SqlCeTransaction Transaction { get; set; }

        public new SqlCeParameterCollection Parameters => parameters;

        protected override DbConnection DbConnection
        {
            get => Connection;
            set => Connection = (SqlCeConnection)value;
        }

        protected override DbTransaction DbTransaction
        {
            get => Transaction;
            set => Transaction = (SqlCeTransaction)value;
        }

        protected override DbParameterCollection DbParameterCollection => parameters;

        protected override DbParameter CreateDbParameter() => new SqlCeParameter();

        public new SqlCeParameter CreateParameter() => new SqlCeParameter();

        public override void Prepare()
        {
        }

        public override void Cancel()
        {
        }

        public override int ExecuteNonQuery()
        {
            var verb = (CommandText ?? string.Empty).TrimStart();
            if (new[] { "CREATE", "ALTER", "DROP" }.Any(v => verb.StartsWith(v, StringComparison.OrdinalIgnoreCase)))
                Connection?.SchemaChanged();
            var ddl = SqlCeDialect.TryExecuteSchemaCommand(Connection?.Inner, CommandText);
            if (ddl.HasValue)
                return ddl.Value;
            using (var cmd = CreateInner())
                return Run(cmd, c => c.ExecuteNonQuery());
        }

        public override object ExecuteScalar()
        {
            using (var reader = ExecuteDbDataReader(CommandBehavior.Default))
                return reader.Read() ? reader.GetValue(0) : null;
        }

        public new SqlCeDataReader ExecuteReader() => (SqlCeDataReader)ExecuteDbDataReader(CommandBehavior.Default);

        public new SqlCeDataReader ExecuteReader(CommandBehavior behavior) => (SqlCeDataReader)ExecuteDbDataReader(behavior);

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            var cmd = CreateInner();
            try
            {
                var reader = Run(cmd, c => c.ExecuteReader(behavior & ~CommandBehavior.CloseConnection));
                return new SqlCeDataReader(reader, cmd, (behavior & CommandBehavior.CloseConnection) != 0 ? Connection : null);
            }
            catch
            {
                cmd.Dispose();
                throw;
            }
        }

        private SqliteCommand CreateInner()
        {
            if (Connection == null)
                throw new InvalidOperationException("The command has no connection.");
            // The real SqlCeCommand also accepts CommandType.TableDirect, which opens a table by
            // name; this stub throws for it as it does for StoredProcedure.
            if (CommandType != CommandType.Text)
                throw new NotSupportedException("SQL Server Compact supports only text commands.");
            var textNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (CommandText.IndexOf('+') >= 0)
            {
                textNames.UnionWith(Connection.TextColumns);
                foreach (SqlCeParameter p in parameters)
                    if (p.Value is string || p.Value is char)
                        textNames.Add(ParameterName(p));
            }
            var sql = SqlCeDialect.Rewrite(CommandText, textNames);
            var cmd = Connection.Inner.CreateCommand();
            cmd.CommandText = sql;
            if (CommandTimeout > 0)
                cmd.CommandTimeout = CommandTimeout;
            var transaction = (Transaction ?? Connection.CurrentTransaction)?.Inner;
            if (transaction != null)
                cmd.Transaction = transaction;
            foreach (SqlCeParameter p in parameters)
                cmd.Parameters.Add(new SqliteParameter(ParameterName(p), SqlCeDialect.ToSqlite(p.Value)));
            return cmd;
        }

        private static string ParameterName(SqlCeParameter p) =>
            p.ParameterName.StartsWith("@", StringComparison.Ordinal) ? p.ParameterName : "@" + p.ParameterName;

        private static T Run<T>(SqliteCommand cmd, Func<SqliteCommand, T> action)
        {
            try
            {
                return action(cmd);
            }
            catch (SqliteException e)
            {
                throw new SqlCeException(e.Message + " [ SQL = " + cmd.CommandText + " ]", e);
            }
        }
    }

    public sealed class SqlCeParameter : DbParameter
    {
        private string parameterName = string.Empty;
        private string sourceColumn = string.Empty;

        public SqlCeParameter()
        {
        }

        public SqlCeParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        /// <summary>
        /// DbType stays String here whatever Value holds, and it is never passed on to SQLite; the
        /// real SqlCeParameter infers it from the value when none is set.
        /// </summary>
        public override DbType DbType { get; set; } = DbType.String;

        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;

        public override bool IsNullable { get; set; }

        public override string ParameterName
        {
            get => parameterName;
            set => parameterName = value ?? string.Empty;
        }

        public override int Size { get; set; }

        public override string SourceColumn
        {
            get => sourceColumn;
            set => sourceColumn = value ?? string.Empty;
        }

        public override bool SourceColumnNullMapping { get; set; }

        public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;

        public override object Value { get; set; }

        public override byte Precision { get; set; }

        public override byte Scale { get; set; }

        public override void ResetDbType()
        {
            DbType = DbType.String;
        }
    }

    public sealed class SqlCeParameterCollection : DbParameterCollection
    {
        private readonly List<SqlCeParameter> items = new List<SqlCeParameter>();

        public override int Count => items.Count;

        public override object SyncRoot => ((ICollection)items).SyncRoot;

        public new SqlCeParameter this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public new SqlCeParameter this[string parameterName]
        {
            get => items[IndexOfExisting(parameterName)];
            set => items[IndexOfExisting(parameterName)] = value;
        }

        public SqlCeParameter Add(string parameterName, object value)
        {
            var p = new SqlCeParameter(parameterName, value);
            items.Add(p);
            return p;
        }

        public SqlCeParameter AddWithValue(string parameterName, object value) => Add(parameterName, value);

        public override int Add(object value)
        {
            items.Add((SqlCeParameter)value);
            return items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (var value in values)
                Add(value);
        }

        public override void Clear() => items.Clear();

        public override bool Contains(object value) => items.Contains(value as SqlCeParameter);

        public override bool Contains(string value) => IndexOf(value) >= 0;

        public override void CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);

        public override IEnumerator GetEnumerator() => items.GetEnumerator();

        public override int IndexOf(object value) => items.IndexOf(value as SqlCeParameter);

        public override int IndexOf(string parameterName)
        {
            var name = (parameterName ?? string.Empty).TrimStart('@');
            return items.FindIndex(p => string.Equals(p.ParameterName.TrimStart('@'), name, StringComparison.OrdinalIgnoreCase));
        }

        public override void Insert(int index, object value) => items.Insert(index, (SqlCeParameter)value);

        public override void Remove(object value) => items.Remove(value as SqlCeParameter);

        public override void RemoveAt(int index) => items.RemoveAt(index);

        public override void RemoveAt(string parameterName) => items.RemoveAt(IndexOfExisting(parameterName));

        protected override DbParameter GetParameter(int index) => items[index];

        protected override DbParameter GetParameter(string parameterName) => items[IndexOfExisting(parameterName)];

        protected override void SetParameter(int index, DbParameter value) => items[index] = (SqlCeParameter)value;

        protected override void SetParameter(string parameterName, DbParameter value) =>
            items[IndexOfExisting(parameterName)] = (SqlCeParameter)value;

        private int IndexOfExisting(string parameterName)
        {
            var index = IndexOf(parameterName);
            if (index < 0)
                throw new IndexOutOfRangeException("No parameter named '" + parameterName + "'.");
            return index;
        }
    }
}
