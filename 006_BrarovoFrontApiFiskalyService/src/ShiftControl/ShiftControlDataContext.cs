/*
 * Keeps a local archive of saved cheques in a SQL Server Compact file, one database per device id,
 * through a LINQ to SQL DataContext. CreateDB has to run first: it builds the file path, gets the
 * process-wide singleton through GetInstance, publishes it as PluginHelpers.DBArchive and creates
 * the schema when the file is missing. AddCheque and DeleteDataFromDBMoreThan30Days run their work
 * through ExecuteDatabaseOperation, which holds a lock, logs start and finish in debug mode and
 * turns any failure into a generic exception. Both use the static _instance, so they act on the
 * singleton no matter which instance they are called on. Until GetInstance has run, they fail with
 * that generic error.
 */
using Brarovo.Front.Api.FiskalyService.FiskalyUploader;
using System;
using System.Data.Linq;
using System.ComponentModel;
using System.Data.Linq.Mapping;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Path = System.IO.Path;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.FiskalyService.FiskalyUploader.Data;
using Brarovo.Front.Api.Exceptions;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Brarovo.Front.Api.FiskalyService.ShiftControl
{

    public class FiskalyChequeArchive : DataContext
    {
        /// <summary>
        /// Database file name, placed inside the per-device folder.
        /// </summary>
        private static readonly string dbName = "chequearchive_007.sdf";
        private static MappingSource mappingSource = new AttributeMappingSource();
        /// <summary>
        /// Static, so SetDebug on any instance switches debug logging for all of them.
        /// </summary>
        private static bool debugMode;
        private static readonly object _lock = new object();
        /// <summary>
        /// volatile so that the unlocked first check in GetInstance sees a fully published
        /// instance.
        /// </summary>
        private static volatile FiskalyChequeArchive _instance;

        public static void CreateDB(Guid deviceId)
        {
            // The folder is <storage path>/<device id>. Directory.CreateDirectory does nothing if
            // the folder already exists.
            var dbPath = Path.Combine(SQL40.EnsureStoragePath(PluginContext.Integration.GetDataStorageDirectoryPath()), deviceId.ToString());
            Directory.CreateDirectory(dbPath);

            dbPath = Path.Combine(dbPath, dbName);
            PluginContext.Log.Info("Database path : " + dbPath);
            // GetInstance honours only the first connection string. If a singleton already exists,
            // for example after an earlier CreateDB call for another device, that context is kept
            // and the new path is only logged.
            PluginHelpers.DBArchive = GetInstance($"Persist Security Info = False; Data Source = \"{dbPath}\"; File Mode = 'Read Write'; Max Database Size = 2048; SSCE:Default Lock Timeout=300000; Flush interval = 1");

            try
            {
                // CreateDatabase builds the tables from the mapping attributes on Cheques. An
                // existing file is left as it is.
                if (!PluginHelpers.DBArchive.DatabaseExists())
                {
                    PluginHelpers.DBArchive.CreateDatabase();
                    PluginHelpers.DBArchive.SubmitChanges();
                    PluginContext.Log.Info($"Database {dbName} v.007 not found and created successful.");
                }
                PluginContext.Log.Info($"Database found. Connection successful.");
            }
            catch (Exception ex)
            {
                // Only the message is passed on; the original exception type and stack trace are
                // dropped here.
                throw new CannotCreateEntityException(ex.Message);
            }
        }

        /// <summary>
        /// Per-instance lock, so ExecuteDatabaseOperation serializes only the calls made through
        /// this same instance.
        /// </summary>
        private object lockShiftControlDBContext = new object();

        /// <summary>
        /// Uses the shared AttributeMappingSource, so the table layout comes from the attributes on
        /// Cheques. The overloads that take a MappingSource use the one passed in instead.
        /// </summary>
        public FiskalyChequeArchive(string connection) : base(connection, mappingSource)
        {
        }

        public FiskalyChequeArchive(System.Data.IDbConnection connection) : base(connection, mappingSource)
        {
        }

        public FiskalyChequeArchive(string connection, MappingSource mappingSource) : base(connection, mappingSource)
        {
        }

        public FiskalyChequeArchive(System.Data.IDbConnection connection, MappingSource mappingSource) : base(connection, mappingSource)
        {
        }

        /// <summary>
        /// Query and insert entry point for the Cheques rows of this context.
        /// </summary>
        public Table<Cheques> Cheques
        {
            get
            {
                return this.GetTable<Cheques>();
            }
        }

        /// <summary>
        /// Writes the static debugMode, so it also affects every other instance.
        /// </summary>
        public void SetDebug(bool debug)
        {
            debugMode = debug;
        }

        internal void DeleteDataFromDBMoreThan30Days()
        {
            ExecuteDatabaseOperation(() =>
            {
                // The cutoff is midnight of today plus DbLimitDays. With DbLimitDays = -30, a row
                // started at midnight exactly 30 days ago is removed, because the test is <=. Rows
                // with a null StartTime do not satisfy the SQL comparison and are kept.
                var sessions = _instance.Cheques.Where(sid => sid.StartTime <= DateTime.Now.AddDays(PluginHelpers.DbLimitDays).Date);
                if (sessions.Any())
                {
                    PluginHelpers.Debug(PluginContext.Log, "DeleteDataFromDBMoreThan30Days() Found some old orders. Delete this one.", debugMode);
                    // The rows are marked for deletion and removed in one SubmitChanges, and only
                    // when at least one matched.
                    _instance.Cheques.DeleteAllOnSubmit(sessions);
                    _instance.SubmitChanges();
                }

            });
        }
        public void AddCheque(IEnumerable<XElement> document, EnumOperationType operationType, TransactionFinishedResult tr,int orderNumber,decimal sum,bool fromCheque=false)
        {
            ExecuteDatabaseOperation(() =>
            {
                // Wraps the given elements under a single doc root so they are stored as one XML
                // document.
                Document document1 = new Document() { Markup = new XElement("doc", document) };
                // Without a result, a placeholder is used with number 0 and both timestamps taken
                // from now, so the row can still be saved.
                if (tr == null)
                {
                    tr = new TransactionFinishedResult(0, Extensions.ToUnixTime(DateTime.Now), Extensions.ToUnixTime(DateTime.Now), string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
                }

                DateTime startTime, finishTime;
                // FromUnixTimeSeconds gives an offset of zero. LocalDateTime converts to the
                // machine's local time, while .DateTime keeps the UTC wall clock, so the same
                // seconds are stored differently depending on fromCheque.
                if (fromCheque)
                {
                    startTime = DateTimeOffset.FromUnixTimeSeconds(tr.StartTime).LocalDateTime;
                    finishTime = DateTimeOffset.FromUnixTimeSeconds(tr.FinishTime).LocalDateTime;
                }
                else
                {
                    startTime = DateTimeOffset.FromUnixTimeSeconds(tr.StartTime).DateTime;
                    finishTime = DateTimeOffset.FromUnixTimeSeconds(tr.FinishTime).DateTime;
                }
                // Offset added to the order number. Example: orderNumber 12 with LastCheque 1000
                // is stored as 1012. If the setting does not exist, the offset stays 0.
                var orderNoShift = 0;
                try
                {
                    orderNoShift = FiskalyPlugin.pluginSettings.LastCheque;
                }
                catch (System.Configuration.SettingsPropertyNotFoundException)
                {
                    // ignored
                }
                // The TSS number is stored as text. The markup is stored as UTF-8 bytes, and
                // GetBytes never adds the byte-order mark even though the encoding is built with
                // true.
                _instance.Cheques.InsertOnSubmit(
                    new Cheques()
                    {
                        StartTime = startTime,
                        FinishTime = finishTime,
                        Operation = operationType.ToString(),
                        OrderNumber = orderNumber + orderNoShift,
                        TseNumber = $"{tr.Number}",
                        TotalSum = sum,
                        Text = new UTF8Encoding(true).GetBytes(document1.Markup.XmlSerializeToString())
                    });

                // After the insert, AutoSync.OnInsert copies the identity value the database
                // generated into the entity's Id.
                _instance.SubmitChanges();
                PluginHelpers.Debug(PluginContext.Log, $"{operationType} saved into DB.", debugMode);
            });
        }

        /// <summary>
        /// Shortcut to the plugin log used by both ExecuteDatabaseOperation overloads.
        /// </summary>
        static ILog Log => PluginContext.Log;

        /// <summary>
        /// Runs func under this instance's lock and returns its value. Debug start and finish lines
        /// are written only when debugMode is on.
        /// </summary>
        public T ExecuteDatabaseOperation<T>(Func<T> func)
        {
            // Frame 0 is this method, so frame 1 is the method that called it, such as AddCheque.
            // Its name labels the log lines.
            string frameMethodName = new StackTrace().GetFrame(1).GetMethod().Name;
            try
            {
                lock (lockShiftControlDBContext)
                {
                    PluginHelpers.Debug(Log, $"Func.{frameMethodName}  :: started.", debugMode);
                    var result = func();
                    PluginHelpers.Debug(Log, $"Func.{frameMethodName}  :: finished.", debugMode);
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Func.{frameMethodName} :: Database operation failed: {ExceptionMessages(ex)}");
                // The original exception is only logged and is not attached as an inner exception,
                // so callers see just "Database Error.".
                throw new Exception("Database Error.");
            }
        }

        /// <summary>
        /// Same flow as the generic overload, for work that returns nothing.
        /// </summary>
        public void ExecuteDatabaseOperation(Action action)
        {
            string frameMethodName = new StackTrace().GetFrame(1).GetMethod().Name;
            try
            {
                lock (lockShiftControlDBContext)
                {
                    PluginHelpers.Debug(Log, $"Action.{frameMethodName}  :: started.", debugMode);
                    action();
                    PluginHelpers.Debug(Log, $"Action.{frameMethodName}  :: finished.", debugMode);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Action.{frameMethodName} :: Database operation failed: {ExceptionMessages(ex)}");
                throw new Exception("Database Error.");
            }
        }

        /// <summary>
        /// Concatenates the ToString of the exception and of each inner exception down the chain,
        /// separated by two spaces.
        /// </summary>
        static string ExceptionMessages(Exception ex)
        {
            if (ex.InnerException == null) return ex.ToString();
            else return ex.ToString() + "  " + ExceptionMessages(ex.InnerException);
        }

        /// <summary>
        /// Double-checked locking: the outer check skips the lock once the singleton exists, and
        /// the inner check stops two threads that both saw null from creating two contexts.
        /// </summary>
        public static FiskalyChequeArchive GetInstance(string connection)
        {
            if (_instance == null)
            {
                lock (_lock) // synchronization
                {
                    if (_instance == null)
                        _instance = new FiskalyChequeArchive(connection);
                }
            }
            return _instance;
        }
    }

    /// <summary>
    /// Mapped row of the archive. [Table] has no name, so the table is called Cheques. Setters
    /// raise change events so the DataContext can track edits.
    /// </summary>
    [Table]
    public class Cheques : INotifyPropertyChanging, INotifyPropertyChanged
    {
        /// <summary>
        /// One shared instance with an empty property name, reused for every PropertyChanging
        /// event.
        /// </summary>
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(string.Empty);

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
        /// Identity primary key filled by the database. It is read back after insert because of
        /// AutoSync.OnInsert.
        /// </summary>
        [Column(Storage = "_Id", AutoSync = System.Data.Linq.Mapping.AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY", IsPrimaryKey = true, IsDbGenerated = true)]
        public int Id
        {
            get
            {
                return this._Id;
            }
            set
            {
                // Events fire only when the value actually changes. PropertyChanging fires before
                // the field is written, so the tracker can record the old value, and
                // PropertyChanged fires after.
                if ((this._Id != value))
                {
                    this.SendPropertyChanging();
                    this._Id = value;
                    this.SendPropertyChanged("Id");
                }
            }
        }

        [Column(Storage = "_StartTime", DbType = "DateTime")]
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

        [Column(Storage = "_FinishTime", DbType = "DateTime")]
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

        [Column(Storage = "_TseNumber", DbType = "NVarChar(50)")]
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

        [Column(Storage = "_OrderNumber", DbType = "Int")]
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

        [Column(Storage = "_Operation", DbType = "NVarChar(50)")]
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

        /// <summary>
        /// Stored with two decimal places.
        /// </summary>
        [Column(Storage = "_TotalSum", DbType = "Decimal(18,2)")]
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
        /// UpdateCheck.Never leaves this binary column out of the optimistic concurrency check when
        /// a row is updated or deleted.
        /// </summary>
        [Column(Storage = "_Text", DbType = "Image", CanBeNull = true, UpdateCheck = UpdateCheck.Never)]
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



        public event PropertyChangingEventHandler PropertyChanging;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanging with the shared empty-name arguments; no name is passed here.
        /// </summary>
        protected virtual void SendPropertyChanging()
        {
            if ((this.PropertyChanging != null))
            {
                this.PropertyChanging(this, emptyChangingEventArgs);
            }
        }

        /// <summary>
        /// Raises PropertyChanged with the name of the property that changed, if anyone has
        /// subscribed.
        /// </summary>
        protected virtual void SendPropertyChanged(String propertyName)
        {
            if ((this.PropertyChanged != null))
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
