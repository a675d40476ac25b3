/*
 * Keeps per-order plugin state as UTF-8 JSON in a local .sdf database file through a LINQ to SQL
 * DataContext. CreateDB builds a folder under the plugin's data storage directory, gets the shared
 * context from GetInstance, publishes it as PluginHelpers.OrderStateStorage and creates the
 * database when it is missing. SaveOrUpdateOrder, GetOrder and RemoveOrder look rows up by order
 * Guid inside ExecuteDatabaseOperation. That method holds an instance lock and turns any failure
 * into a logged, generic exception. Those operations act on the static _instance, so CreateDB or
 * GetInstance has to run before them.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Exceptions;
using System;
using System.Data;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.IO;
using System.Linq;
using System.Text;
using Brarovo.Front.Api.FiskalyService.OrderDiffParser.Storage;

namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    public class OrderStateStorage : DataContext
    {
        /// <summary>
        /// File name placed inside the device folder; it also appears in every log and error
        /// message of this class.
        /// </summary>
        private static readonly string dbName = "mv_os_013.sdf";
        /// <summary>
        /// Taken by both ExecuteDatabaseOperation overloads, so callers sharing the instance from
        /// GetInstance run their table operations one at a time.
        /// </summary>
        private readonly object lockShiftControlDBContext = new object();
        /// <summary>
        /// Static lock that only guards the first creation of _instance in GetInstance.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Volatile so the unlocked null check in GetInstance reads the latest published instance.
        /// </summary>
        private static volatile OrderStateStorage _instance;
        /// <summary>
        /// Reads table and column mapping from the [Table] and [Column] attributes on the entity
        /// classes; shared by the constructors that take no mapping source.
        /// </summary>
        private static MappingSource mappingSource = new AttributeMappingSource();

        /// <summary>
        /// Initializes a new file, if it doesn't exist. Or connects to an existing one.
        /// </summary>
        /// <param name="deviceId"></param>
        public static void CreateDB(Guid? deviceId = null)
        {
            string databasePath;

            if (deviceId.HasValue)
            {
                // The folder is the storage directory with the device Guid's text as a subfolder;
                // Directory.CreateDirectory does nothing when the folder already exists.
                databasePath = Path.Combine(SQL40.EnsureStoragePath(PluginContext.Integration.GetDataStorageDirectoryPath()), deviceId.ToString());
                Directory.CreateDirectory(databasePath);
            }
            else
            {
                databasePath = Path.Combine(SQL40.EnsureStoragePath(PluginContext.Integration.GetDataStorageDirectoryPath()), deviceId.ToString());
                Directory.CreateDirectory(databasePath);
            }

            // The file name is added only after the folder exists, because CreateDirectory above
            // must receive the folder and not the file path.
            databasePath = Path.Combine(databasePath, dbName);
            PluginContext.Log.Info("Database path : " + databasePath);

            // GetInstance returns any existing instance unchanged, so this connection string takes
            // effect only on the first call; a later CreateDB with another deviceId keeps the
            // first database file.
            PluginHelpers.OrderStateStorage = GetInstance($"Persist Security Info = False; Data Source = \"{databasePath}\"; File Mode = 'Read Write'; Max Database Size = 2048; SSCE:Default Lock Timeout=300000; Flush interval = 1");
            try
            {
                // DatabaseExists and CreateDatabase work from the mapped tables, so a new file
                // gets the OrderStateDataEntity table.
                if (!PluginHelpers.OrderStateStorage.DatabaseExists())
                {
                    PluginHelpers.OrderStateStorage.CreateDatabase();
                    PluginHelpers.OrderStateStorage.SubmitChanges();
                    PluginContext.Log.Info($"Database {dbName} v.013 not found and created successful.");
                }
                PluginContext.Log.Info($"Database found. Connection successful.");
            }
            catch (Exception e)
            {
                // Only the message is carried into CannotCreateEntityException; the caught
                // exception itself is not attached.
                throw new CannotCreateEntityException(e.Message);
            }
        }

        /// <summary>
        /// Initializes a connection to a local database. If you need a portal or server database to support the plugin, then this code should be refactored.
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public static OrderStateStorage GetInstance(string connection)
        {
            // Double-checked locking: the outer check skips the lock once the instance exists, and
            // the inner check stops two threads that both saw null from creating two instances.
            // After the first creation the connection argument is ignored.
            if (_instance == null)
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new OrderStateStorage(connection);
                    }
                }
            }
            return _instance;
        }

        /// <summary>
        /// Constructors are public and do not set _instance; the table operations below always use
        /// _instance, whichever object they are called on.
        /// </summary>
        public OrderStateStorage(string connection) : base(connection, mappingSource)
        {
        }

        public OrderStateStorage(IDbConnection connection) : base(connection, mappingSource)
        {
        }

        public OrderStateStorage(string connection, MappingSource mappingSource) : base(connection, mappingSource)
        {
        }

        public OrderStateStorage(IDbConnection connection, MappingSource mappingSource) : base(connection, mappingSource)
        {
        }

        #region Public table declaration
        public Table<OrderStateDataEntity> OrderStateDataEntity => GetTable<OrderStateDataEntity>();
        #endregion

        #region Table operation

        /// <summary>
        /// Writes or refreshes the order status.
        /// </summary>
        /// <param name="order">Состояние чека MV плагина</param>
        /// <param name="orderId">Идентификатор чека iikoFront</param>
        public void SaveOrUpdateOrder(OrderItemEntity order, Guid orderId)
        {
            // Looks the row up by order Guid: an existing row gets its OrderData replaced,
            // otherwise a new row is queued, and one SubmitChanges writes either. An order with
            // one discount is stored as the UTF-8 bytes of {"Discounts":[{"TypeId":"..."}]}.
            ExecuteDatabaseOperation(() =>
            {
                var stateEntity = _instance.OrderStateDataEntity.FirstOrDefault(entity => entity.OrderId == orderId);
                if (stateEntity != null)
                    stateEntity.OrderData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(order));
                else
                    _instance.OrderStateDataEntity.InsertOnSubmit(new OrderStateDataEntity()
                    {
                        OrderId = orderId,
                        OrderData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(order))
                    });

                _instance.SubmitChanges();
            });
        }

        public OrderItemEntity GetOrder(Guid iikoOrderId)
        {
            // Returns null when no row has this order Guid; otherwise the stored bytes are read
            // back as UTF-8 JSON and deserialized.
            return ExecuteDatabaseOperation(() =>
            {
                var stateEntity = _instance.OrderStateDataEntity.FirstOrDefault(entity => entity.OrderId == iikoOrderId);
                if (stateEntity == null)
                    return null;
                return JsonConvert.DeserializeObject<OrderItemEntity>(Encoding.UTF8.GetString(stateEntity.OrderData.ToArray()));
            });
        }

        public void RemoveOrder(Guid iikoOrderId)
        {
            ExecuteDatabaseOperation(() =>
            {
                // A missing row is not an error: nothing is queued and SubmitChanges has no
                // changes to write.
                var stateEntity = _instance.OrderStateDataEntity.FirstOrDefault(entity => entity.OrderId == iikoOrderId);
                if (stateEntity != null)
                    _instance.OrderStateDataEntity.DeleteOnSubmit(stateEntity);

                _instance.SubmitChanges();
            });
        }

        /// <summary>
        /// Provides safe access to the database by adding a lock. Operations that return a value
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="func"></param>
        /// <returns></returns>
        internal T ExecuteDatabaseOperation<T>(Func<T> func)
        {
            // The lock sits inside the try, so it is released before the catch logs. Callers see
            // only a generic exception naming the file, while the details go to the log.
            try
            {
                lock (lockShiftControlDBContext)
                {
                    return func.Invoke();
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"Database {dbName} operation failed:  {e.Message}  {ExceptionMessages(e)}");
                throw new Exception($"Database {dbName} Error");
            }
        }

        /// <summary>
        /// Provides safe access to the database by adding a lock. Operations that do not require a return value
        /// </summary>
        /// <param name="action"></param>
        internal void ExecuteDatabaseOperation(Action action)
        {
            try
            {
                lock (lockShiftControlDBContext)
                {
                    action.Invoke();
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"Database {dbName} operation failed: {e.Message} {ExceptionMessages(e)}");
                throw new Exception($"Database {dbName} Error");
            }
        }

        /// <summary>
        /// Walks the InnerException chain recursively and joins each level's ToString with two
        /// spaces; for A wrapping B the result is A.ToString() + "  " + B.ToString().
        /// </summary>
        private static string ExceptionMessages(Exception ex)
        {
            if (ex.InnerException == null)
                return ex.ToString();
            else
            {
                return ex?.ToString() + "  " + ExceptionMessages(ex.InnerException);
            }
        }

        #endregion
    }
}
