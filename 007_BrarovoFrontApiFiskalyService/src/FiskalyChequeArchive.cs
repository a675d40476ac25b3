/*
 * Keeps a local archive of printed fiscal documents in a SQL Server Compact database file through
 * LINQ to SQL, with one Cheques row per document. CreateDB builds a folder per device, gets the
 * shared context from GetInstance, publishes it on PluginHelpers.DBArchive and creates the
 * database if it is absent. It must run before AddCheque or DeleteDataFromDBMoreThan30Days,
 * because both work on the static _instance. Every write goes through ExecuteDatabaseOperation,
 * which runs callers one at a time under a lock and turns any failure into a generic exception
 * after logging the full inner-exception chain.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.FiskalyService.FiskalyUploader;
using Brarovo.Front.Api.FiskalyService.ShiftControl;
using Table = System.Data.Linq.Mapping.TableAttribute;

namespace Brarovo.Front.Api.FiskalyService
{
    internal class FiskalyChequeArchive : DataContext
    {
        /// <summary>
        /// The "006" in the file name matches the "v.006" log text in CreateDB. Changing the name
        /// makes CreateDB create a new, empty database beside the old file instead of opening the
        /// old one.
        /// </summary>
        private static readonly string dbName = "chequearchive_006.sdf";
        /// <summary>
        /// Both ExecuteDatabaseOperation overloads take this per-instance lock. It serializes
        /// operations only among callers that share one context object, which holds when every
        /// caller goes through GetInstance.
        /// </summary>
        private object lockShiftControlDBContext = new object();

        /// <summary>
        /// A single attribute mapping source is shared by all contexts, so the metadata read from
        /// the Table and Column attributes on Cheques is built once.
        /// </summary>
        private static MappingSource mappingSource = new AttributeMappingSource();
        /// <summary>
        /// Volatile so that the unlocked null check in GetInstance sees a fully constructed
        /// context.
        /// </summary>
        private static volatile FiskalyChequeArchive _instance;
        private static readonly object _lock = new object();

        public static void CreateDB(Guid deviceId)
        {
            // The path is the storage directory plus the device Guid as a subfolder, so each
            // device gets its own database file.
            var path = Path.Combine(SQL40.EnsureStoragePath(PluginContext.Integration.GetDataStorageDirectoryPath()), deviceId.ToString());
            Directory.CreateDirectory(path);
            path = Path.Combine(path, dbName);
            PluginContext.Log.Info($"Database path : {path}");

            // GetInstance ignores this connection string once a context exists, so a later
            // CreateDB call with another deviceId keeps using the first database. In the
            // connection string, the size limit is 2048 MB, the lock timeout is 300000 ms (five
            // minutes) and changes are flushed every second.
            PluginHelpers.DBArchive = GetInstance($"Persist Security Info = False; " +
                                                  $"Data Source = \"{path}\"; " +
                                                  $"File Mode = 'Read Write'; " +
                                                  $"Max Database Size = 2048; " +
                                                  $"SSCE:Default Lock Timeout=300000; " +
                                                  $"Flush interval = 1");

            try
            {
                // CreateDatabase builds the schema from the mapping attributes, which here means
                // only the Cheques table.
                if (!PluginHelpers.DBArchive.DatabaseExists())
                {
                    PluginHelpers.DBArchive.CreateDatabase();
                    PluginHelpers.DBArchive.SubmitChanges();
                    PluginContext.Log.Info($"Database {dbName} v.006 not found and created successful.");
                }
                PluginContext.Log.Info("Database found. Connection successful.");
            }
            catch (Exception e)
            {
                // Any failure during the existence check or creation reaches the caller as
                // CannotCreateEntityException, carrying only the original message.
                throw new CannotCreateEntityException(e.Message);
            }
        }

        /// <summary>
        /// The constructors without a mapping argument use the shared attribute mapping.
        /// GetInstance uses the string form.
        /// </summary>
        public FiskalyChequeArchive(string connection) : base(connection, mappingSource)
        {
        }

        public FiskalyChequeArchive(IDbConnection connection) : base(connection, mappingSource)
        {
        }

        public FiskalyChequeArchive(string connection, MappingSource mappingSource) : base(connection, mappingSource)
        {
        }

        public FiskalyChequeArchive(IDbConnection connection, MappingSource mappingSource)
            : base(connection, mappingSource)
        {
        }

        public Table<Cheques> Cheques => GetTable<Cheques>();

        /// <summary>
        /// The cutoff is midnight 35 days before today in local time. Run at any hour on day D, it
        /// deletes rows whose StartTime is at or before D-35 00:00. Rows with a NULL StartTime
        /// never match the SQL comparison, so they are kept.
        /// </summary>
        internal void DeleteDataFromDBMoreThan30Days()
        {
            ExecuteDatabaseOperation(
                () =>
                {
                    var deleteOld = _instance.Cheques.Where(sid => sid.StartTime <= DateTime.Now.AddDays(-35).Date);
                    // The existence query runs first, so SubmitChanges is called only when at
                    // least one row qualifies.
                    if (deleteOld.Any())
                    {
                        PluginHelpers.Debug(PluginContext.Log, "DeleteDataFromDBMoreThan30Days() Found some old orders. Delete this one.");
                        _instance.Cheques.DeleteAllOnSubmit(deleteOld);
                        _instance.SubmitChanges();
                    }
                });
        }

        /// <summary>
        /// Writes one archive row for a printed document. The elements are wrapped in a &lt;doc&gt;
        /// root, the times come from the transaction result, and the order number is offset by the
        /// LastCheque setting. The markup is stored as UTF-8 bytes.
        /// </summary>
        public void AddCheque(
            IEnumerable<XElement> document,
            EnumOperationType operationType,
            TransactionFinishedResult tr,
            int orderNumber,
            decimal sum,
            bool fromCheque = false)
        {
            ExecuteDatabaseOperation(
                () =>
                {
                    var doc = new Document{Markup = new XElement("doc", document)};
                    // With no transaction result, a placeholder built from the current time is
                    // used, so the row still gets start and finish times.
                    tr ??= new TransactionFinishedResult(0L, DateTime.Now.ToUnixTime(), DateTime.Now.ToUnixTime(),
                        string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty,
                        string.Empty);
                    DateTime stime;
                    DateTime ftime;
                    // fromCheque chooses how the Unix seconds become a DateTime. LocalDateTime
                    // converts them to the machine's time zone, while DateTime keeps the UTC clock
                    // time. For 3600 seconds, the else branch gives 01:00, and on a UTC+2 machine
                    // the fromCheque branch gives 03:00.
                    if (fromCheque)
                    {
                        stime = DateTimeOffset.FromUnixTimeSeconds(tr.StartTime).LocalDateTime;
                        ftime = DateTimeOffset.FromUnixTimeSeconds(tr.FinishTime).LocalDateTime;
                    }
                    else
                    {
                        stime = DateTimeOffset.FromUnixTimeSeconds(tr.StartTime).DateTime;
                        ftime = DateTimeOffset.FromUnixTimeSeconds(tr.FinishTime).DateTime;
                    }

                    // The offset stays 0 when the LastCheque setting is not defined. With
                    // orderNumber 15 and LastCheque 1000, the row stores 1015.
                    var lastCheque = 0;
                    try
                    {
                        lastCheque = FiskalyPlugin.pluginSettings.LastCheque;
                    }
                    catch (System.Configuration.SettingsPropertyNotFoundException)
                    {
                        /*ignore case when Checks counter is not used*/
                    }

                    // Operation is stored as the enum member name and TseNumber as the text of
                    // tr.Number. The byte array converts implicitly to Binary.
                    _instance.Cheques.InsertOnSubmit(new Cheques
                    {
                        StartTime = stime,
                        FinishTime = ftime,
                        Operation = operationType.ToString(),
                        OrderNumber = orderNumber + lastCheque,
                        TseNumber = $"{tr.Number}",
                        TotalSum = sum,
                        Text = new UTF8Encoding(true).GetBytes(doc.Markup.XmlSerializeToString())
                    });
                    // SubmitChanges runs the INSERT, and because Id uses AutoSync.OnInsert, the
                    // generated identity is copied back onto the entity.
                    _instance.SubmitChanges();
                    PluginHelpers.Debug(PluginContext.Log,$"{operationType} saved into DB.");
                });
        }

        private static ILog Log => PluginContext.Log;

        /// <summary>
        /// A value-returning wrapper. The lock is released even when func throws. Any exception is
        /// logged with its inner chain and then replaced by a plain Exception that names only the
        /// database, so callers cannot tell causes apart except from the log.
        /// </summary>
        public T ExecuteDatabaseOperation<T>(Func<T> func)
        {
            try
            {
                lock (lockShiftControlDBContext)
                {
                    return func();
                }
            }
            catch (Exception e)
            {
                Log.Error($"Database {dbName} operation failed:  {e.Message}  {ExceptionMessages(e)}");
                throw new Exception($"Database {dbName} Error");
            }
        }

        /// <summary>
        /// Same as the generic overload, for operations that return nothing.
        /// </summary>
        public void ExecuteDatabaseOperation(Action action)
        {
            try
            {
                lock (lockShiftControlDBContext)
                {
                    action();
                }
            }
            catch (Exception e)
            {
                Log.Error($"Database {dbName} operation failed: {e.Message} {ExceptionMessages(e)}");
                throw new Exception($"Database {dbName} Error");
            }
        }

        /// <summary>
        /// Recurses down InnerException and joins each level's ToString output with two spaces. It
        /// ends at the first exception that has no inner one.
        /// </summary>
        private static string ExceptionMessages(Exception ex)
        {
            return ex.InnerException == null ? ex.ToString() : $"{ex}  {ExceptionMessages(ex.InnerException)}";
        }

        /// <summary>
        /// Double-checked locking. The connection argument matters only on the first call, and
        /// every later call returns the existing context whatever string it is given.
        /// </summary>
        public static FiskalyChequeArchive GetInstance(string connection)
        {
            if (_instance != null) return _instance;
            lock (_lock)
            {
                _instance ??= new FiskalyChequeArchive(connection);
            }
            return _instance;
        }
    }

    /// <summary>
    /// With no Name given, the entity maps to a table named after the class. Each setter raises
    /// PropertyChanging before and PropertyChanged after a change, and only when the value actually
    /// differs, which is how the DataContext tracks modified rows.
    /// </summary>
    [@Table]
    public class Cheques : System.ComponentModel.INotifyPropertyChanging,   System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// A single empty-name argument object is reused for every PropertyChanging notification,
        /// so no allocation happens per change.
        /// </summary>
        private static System.ComponentModel.PropertyChangingEventArgs emptyChangingEventArgs = new System.ComponentModel.PropertyChangingEventArgs(String.Empty);

        private int _Id;

        private System.Nullable<System.DateTime> _StartTime;

        private System.Nullable<System.DateTime> _FinishTime;

        private string _TseNumber;

        private System.Nullable<int> _OrderNumber;

        private string _Operation;

        private System.Nullable<decimal> _TotalSum;

        private System.Data.Linq.Binary _Text;

        public Cheques()
        {
        }

        /// <summary>
        /// The database generates the identity value. Leave it unset on insert, because AutoSync
        /// fills it after SubmitChanges.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_Id", AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY", IsPrimaryKey = true, IsDbGenerated = true)]
        public int Id
        {
            get
            {
                return this._Id;
            }
            set
            {
                if ((this._Id != value))
                {
                    this.SendPropertyChanging();
                    this._Id = value;
                    this.SendPropertyChanged("Id");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_StartTime", DbType = "DateTime")]
        public System.Nullable<System.DateTime> StartTime
        {
            get
            {
                return this._StartTime;
            }
            set
            {
                if ((this._StartTime != value))
                {
                    this.SendPropertyChanging();
                    this._StartTime = value;
                    this.SendPropertyChanged("StartTime");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_FinishTime", DbType = "DateTime")]
        public System.Nullable<System.DateTime> FinishTime
        {
            get
            {
                return this._FinishTime;
            }
            set
            {
                if ((this._FinishTime != value))
                {
                    this.SendPropertyChanging();
                    this._FinishTime = value;
                    this.SendPropertyChanged("FinishTime");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_TseNumber", DbType = "NVarChar(50)")]
        public string TseNumber
        {
            get
            {
                return this._TseNumber;
            }
            set
            {
                if ((this._TseNumber != value))
                {
                    this.SendPropertyChanging();
                    this._TseNumber = value;
                    this.SendPropertyChanged("TseNumber");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_OrderNumber", DbType = "Int")]
        public System.Nullable<int> OrderNumber
        {
            get
            {
                return this._OrderNumber;
            }
            set
            {
                if ((this._OrderNumber != value))
                {
                    this.SendPropertyChanging();
                    this._OrderNumber = value;
                    this.SendPropertyChanged("OrderNumber");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_Operation", DbType = "NVarChar(50)")]
        public string Operation
        {
            get
            {
                return this._Operation;
            }
            set
            {
                if ((this._Operation != value))
                {
                    this.SendPropertyChanging();
                    this._Operation = value;
                    this.SendPropertyChanged("Operation");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_TotalSum", DbType = "Decimal(18,2)")]
        public System.Nullable<decimal> TotalSum
        {
            get
            {
                return this._TotalSum;
            }
            set
            {
                if ((this._TotalSum != value))
                {
                    this.SendPropertyChanging();
                    this._TotalSum = value;
                    this.SendPropertyChanged("TotalSum");
                }
            }
        }

        /// <summary>
        /// The document bytes go in an Image column with UpdateCheck.Never, so the blob is left out
        /// of the concurrency comparison in UPDATE and DELETE statements. The other columns keep
        /// the default check.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_Text", DbType = "Image", IsVersion = false, CanBeNull = true, UpdateCheck = UpdateCheck.Never)]
        public System.Data.Linq.Binary Text
        {
            get
            {
                return this._Text;
            }
            set
            {
                if ((this._Text != value))
                {
                    this.SendPropertyChanging();
                    this._Text = value;
                    this.SendPropertyChanged("Text");
                }
            }
        }

        public event System.ComponentModel.PropertyChangingEventHandler PropertyChanging;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void SendPropertyChanging()
        {
            if ((this.PropertyChanging != null))
            {
                this.PropertyChanging(this, emptyChangingEventArgs);
            }
        }

        protected virtual void SendPropertyChanged(string propertyName)
        {
            if ((this.PropertyChanged != null))
            {
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
