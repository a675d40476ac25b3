// This is a stand-in for Microsoft SQL Server Compact 4.0 (System.Data.SqlServerCe), which does
// not exist on Linux. It hands every call on to SQLite through Mono.Data.Sqlite: the .sdf path of
// the connection string becomes an SQLite file, and the SQL Server Compact dialect that LINQ to
// SQL emits is rewritten into SQLite before it runs (see SqlCeDialect.cs). It was written for this
// project's tests and runs, and covers only what LINQ to SQL and the plug-ins call.
//
// LINQ to SQL finds it through the provider registered under the invariant name
// "System.Data.SqlServerCe.3.5" in the app.config (system.data/DbProviderFactories), then looks up
// SqlCeConnection, SqlCeTransaction, SqlCeDataReader and SqlCeEngine by name in this assembly.

using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeProviderFactory : DbProviderFactory
    {
        public static readonly SqlCeProviderFactory Instance = new SqlCeProviderFactory();

        public override DbConnection CreateConnection() => new SqlCeConnection();
        public override DbCommand CreateCommand() => new SqlCeCommand();
        public override DbParameter CreateParameter() => new SqlCeParameter();
        public override DbConnectionStringBuilder CreateConnectionStringBuilder() => new DbConnectionStringBuilder();
    }

    public sealed class SqlCeConnection : DbConnection
    {
        private string connectionString = string.Empty;
        private SqliteConnection inner;
        private HashSet<string> textColumns;

        public SqlCeConnection()
        {
        }

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Reads back with MultipleActiveResultSets=true added: SQLite runs several readers on one
        /// connection, and LINQ to SQL looks for this key to leave open readers unbuffered. (Its
        /// buffering copies rows into a DataTable, whose typed getters fail on SQLite's values.)
        /// </summary>
        public override string ConnectionString
        {
            get => connectionString.Length == 0 || connectionString.IndexOf("MultipleActiveResultSets", StringComparison.OrdinalIgnoreCase) >= 0
                ? connectionString
                : connectionString.TrimEnd(' ', ';') + ";MultipleActiveResultSets=true";
            set
            {
                if (inner != null)
                    throw new InvalidOperationException("The connection string cannot be changed while the connection is open.");
                connectionString = value ?? string.Empty;
            }
        }

        public override string Database => string.Empty;

        public override string DataSource => GetFilePath(connectionString);

        public override string ServerVersion => "4.0.8876.1";

        public override ConnectionState State => inner == null ? ConnectionState.Closed : ConnectionState.Open;

        protected override DbProviderFactory DbProviderFactory => SqlCeProviderFactory.Instance;

        internal SqliteConnection Inner =>
            inner ?? throw new InvalidOperationException("The connection is not open.");

        internal SqlCeTransaction CurrentTransaction { get; set; }

        /// <summary>Names of the text columns in the database (for telling + from || in SQL).</summary>
        internal ICollection<string> TextColumns
        {
            get
            {
                if (textColumns != null)
                    return textColumns;
                var text = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var other = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var cmd = Inner.CreateCommand())
                {
                    cmd.CommandText = "SELECT p.name, p.type FROM sqlite_master AS m, pragma_table_info(m.name) AS p WHERE m.type = 'table'";
                    using (var reader = cmd.ExecuteReader())
                        while (reader.Read())
                            (SqlCeDialect.ClrTypeOf(reader.GetString(1)) == typeof(string) ? text : other).Add(reader.GetString(0));
                }
                text.ExceptWith(other);
                return textColumns = text;
            }
        }

        internal void SchemaChanged() => textColumns = null;

        /// <summary>Only the file matters; Password, Max Database Size, File Mode etc. are ignored.</summary>
        internal static string GetFilePath(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString ?? string.Empty };
            object value;
            if (!builder.TryGetValue("Data Source", out value) && !builder.TryGetValue("DataSource", out value))
                return string.Empty;
            var path = Convert.ToString(value).Trim().Trim('"', '\'');
            const string dataDirectory = "|DataDirectory|";
            if (path.StartsWith(dataDirectory, StringComparison.OrdinalIgnoreCase))
            {
                var dir = AppDomain.CurrentDomain.GetData("DataDirectory") as string ?? AppDomain.CurrentDomain.BaseDirectory;
                path = Path.Combine(dir, path.Substring(dataDirectory.Length).TrimStart('\\', '/'));
            }
            return path;
        }

        internal static SqliteConnection CreateSqlite(string path, bool failIfMissing)
        {
            var builder = new SqliteConnectionStringBuilder { DataSource = path, Version = 3, FailIfMissing = failIfMissing };
            // Write-ahead logging lets one context write while another still reads, as SQL CE does.
            return new SqliteConnection(builder + ";Journal Mode=WAL");
        }

        public override void Open()
        {
            if (inner != null)
                throw new InvalidOperationException("The connection is already open.");
            var path = GetFilePath(connectionString);
            if (path.Length == 0)
                throw new ArgumentException("The connection string has no Data Source.");
            if (!File.Exists(path))
                throw new SqlCeException("The database file cannot be found. Check the path to the database. [ Data Source = " + path + " ]");
            var connection = CreateSqlite(path, true);
            try
            {
                connection.Open();
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA foreign_keys=ON";
                    cmd.ExecuteNonQuery();
                }
            }
            catch (SqliteException e)
            {
                connection.Dispose();
                throw new SqlCeException(e.Message, e);
            }
            inner = connection;
            OnStateChange(new StateChangeEventArgs(ConnectionState.Closed, ConnectionState.Open));
        }

        public override void Close()
        {
            if (inner == null)
                return;
            CurrentTransaction = null;
            inner.Dispose();
            inner = null;
            OnStateChange(new StateChangeEventArgs(ConnectionState.Open, ConnectionState.Closed));
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException("SQL Server Compact has a single database per file.");
        }

        public override void EnlistTransaction(System.Transactions.Transaction transaction)
        {
            Inner.EnlistTransaction(transaction);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            if (CurrentTransaction != null)
                throw new InvalidOperationException("SqlCeConnection does not support parallel transactions.");
            CurrentTransaction = new SqlCeTransaction(this, Inner.BeginTransaction(), isolationLevel);
            return CurrentTransaction;
        }

        public new SqlCeTransaction BeginTransaction() => (SqlCeTransaction)BeginDbTransaction(IsolationLevel.ReadCommitted);

        public new SqlCeTransaction BeginTransaction(IsolationLevel isolationLevel) => (SqlCeTransaction)BeginDbTransaction(isolationLevel);

        public new SqlCeCommand CreateCommand() => new SqlCeCommand { Connection = this };

        protected override DbCommand CreateDbCommand() => CreateCommand();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeTransaction : DbTransaction
    {
        private SqlCeConnection connection;
        private readonly IsolationLevel isolationLevel;

        internal SqlCeTransaction(SqlCeConnection connection, SqliteTransaction inner, IsolationLevel isolationLevel)
        {
            this.connection = connection;
            Inner = inner;
            this.isolationLevel = isolationLevel;
        }

        internal SqliteTransaction Inner { get; private set; }

        public new SqlCeConnection Connection => connection;

        protected override DbConnection DbConnection => connection;

        public override IsolationLevel IsolationLevel => isolationLevel;

        public override void Commit()
        {
            Check().Commit();
            Finish();
        }

        public override void Rollback()
        {
            Check().Rollback();
            Finish();
        }

        private SqliteTransaction Check() =>
            Inner ?? throw new InvalidOperationException("The transaction has already been committed or rolled back.");

        private void Finish()
        {
            Inner.Dispose();
            Inner = null;
            if (connection != null && connection.CurrentTransaction == this)
                connection.CurrentTransaction = null;
            connection = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Inner != null)
            {
                // An open transaction is rolled back when disposed, as in ADO.NET providers.
                if (connection != null && connection.State == ConnectionState.Open)
                    Rollback();
                else
                    Finish();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>Creates the empty database file that LINQ to SQL's CreateDatabase then fills.</summary>
    public sealed class SqlCeEngine : IDisposable
    {
        public SqlCeEngine()
        {
        }

        public SqlCeEngine(string connectionString)
        {
            LocalConnectionString = connectionString;
        }

        public string LocalConnectionString { get; set; }

        public void CreateDatabase()
        {
            var path = SqlCeConnection.GetFilePath(LocalConnectionString);
            if (path.Length == 0)
                throw new ArgumentException("The connection string has no Data Source.");
            if (File.Exists(path))
                throw new SqlCeException("The database file already exists. [ Data Source = " + path + " ]");
            // A write-ahead log left by a deleted database must not be replayed into the new one.
            File.Delete(path + "-wal");
            File.Delete(path + "-shm");
            try
            {
                using (var connection = SqlCeConnection.CreateSqlite(path, false))
                using (var cmd = connection.CreateCommand())
                {
                    connection.Open();
                    // Writing a header makes the file a real (empty) SQLite database at once.
                    cmd.CommandText = "PRAGMA user_version=40";
                    cmd.ExecuteNonQuery();
                }
            }
            catch (SqliteException e)
            {
                throw new SqlCeException(e.Message, e);
            }
        }

        public void Dispose()
        {
        }
    }

    [Serializable]
    public class SqlCeException : DbException
    {
        public SqlCeException(string message) : base(message)
        {
        }

        public SqlCeException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
